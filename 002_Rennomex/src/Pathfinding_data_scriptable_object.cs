using System.Collections.Generic;
using UnityEngine;

//Stores the navigation network and its tasks
[CreateAssetMenu(fileName = "DBV_NavNetwork", menuName = "Delta/Belratra/Nav_Network")]
public class Pathfinding_data_scriptable_object : ScriptableObject
{
	public List<Dude_Main.PathfindingNode> nodes = new List<Dude_Main.PathfindingNode>();
	/// <summary>
	/// Kept together with the string list, which ConvertTasksToString and ConvertStringToTask
	/// translate to and from.
	/// </summary>
	public List<Dude_Task.Task> tasks = new List<Dude_Task.Task>();
	//The abstract Task class can't be serialized, so tasks are also stored as strings
	public List<string> nastyWorkaroundToSerializingAbsractClassCalledTask = new List<string>();
}
