/*
 * Asset holding grass data: a flat list of positions, cells that group positions by index into
 * that list, and occlusion cells that pair a cell index with indices of other occlusion cells.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "DBV_GrassData", menuName = "Delta/Belratra/Grass_Data")]
public class GrassPositionScriptableObject : ScriptableObject
{
	//points and cells
	[HideInInspector] public List<Vector3> points = new List<Vector3>();

	public struct cell
	{
		public int[] arrayOfPointIndexes;
	}

	[HideInInspector] public List<cell> cells = new List<cell>();

	//visibility occlusion
	public struct occlusionCell
	{
		public int cellIndex;

		public int[] arrayOfVisibleOcclusionCellIndexes;
	}

	[HideInInspector] public List<occlusionCell> occlusionCells = new List<occlusionCell>();
}
