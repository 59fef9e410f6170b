using System.Collections.Generic;
using System.Linq;
using UnityEngine;
//Useful methods that are not directly attached to engine are stored here
public class HelpfulMethods : MonoBehaviour
{
	//Implement weighted chance of picking an object from list
	public delegate float weightDelegate<T>(T input);

	//container pairing a value with its weight
	protected class WeightHelper<T> 
	{ 
		public T value;
		public float weight;

		public WeightHelper(T value, float weight)
		{
			this.value = value;
			this.weight = weight;
		}
	}

	//Input your data and return a random value that got chance to appear
	public static T GetWeightedRandom<T>(List<T> list, weightDelegate<T> getWeight)
	{
		//Only one to pick from
		if (list.Count == 1 && getWeight(list[0]) >= 0) return list[0];

		List<WeightHelper<T>> nodes = new List<WeightHelper<T>>(); //weight sorter, also hold chance of appearing
		// Negative weights are left out. If every weight is negative, default(T) is returned.
		list.ForEach(y => { float w = getWeight(y); if (w >= 0) nodes.Add(new WeightHelper<T>(y, w)); });
		if (nodes.Count == 0) return default(T);

		// Summed in float in the same order as path below, so the last item's range ends at total.
		float total = 0; nodes.ForEach(y => total += y.weight);

		//roll random that is in limits of total
		float random = total * Dude_Main.instance.threader.GetRandom(), path = 0;

		//Return the value that lands into the chance range
		WeightHelper<T> picked = nodes.Find(y => { path += y.weight; return random <= path; });

		if(picked == null)
		{
			Debug.Log(path.ToString() + " " + random.ToString() + " " + total.ToString());
		}

		return picked.value;
	}
	
	//Draws a plane with its normal using debug lines
	public static void DrawPlane(Vector3 position, Vector3 normal, Color color, Color normalColor) 
	{
		Vector3 halfDiagonal, corner1, corner2;
		halfDiagonal = new Vector3();
		// Picks a cross axis that is not parallel to the normal, so the cross product is not zero.
		if (normal.normalized != Vector3.forward && normal.normalized != -Vector3.forward)
		{
			halfDiagonal = Vector3.Cross(normal, Vector3.forward).normalized * normal.magnitude;
		}
		else
		{
			halfDiagonal = Vector3.Cross(normal, Vector3.up).normalized * normal.magnitude;
		}

		halfDiagonal *= 10f;

		corner1 = position + halfDiagonal;
		corner2 = position - halfDiagonal;

		// A 90-degree turn about the normal gives the second diagonal, and the lines join into a
		// diamond.
		halfDiagonal = Quaternion.AngleAxis(90.0f, normal) * halfDiagonal;

		Vector3 corner3, corner4;
		corner3 = position + halfDiagonal;
		corner4 = position - halfDiagonal;

		Debug.DrawLine(corner1, corner2, color);
		Debug.DrawLine(corner3, corner4, color);
		Debug.DrawLine(corner1, corner3, color);
		Debug.DrawLine(corner3, corner2, color);
		Debug.DrawLine(corner2, corner4, color);
		Debug.DrawLine(corner4, corner1, color);
		Debug.DrawRay(position, normal, normalColor);
	}
}
