/*
 * A MonoBehaviour with no members, so attaching it adds no behaviour.
 */
using UnityEngine;

public class Classroom_Tool_Addon : MonoBehaviour {
	
}
