using UnityEngine;
using UnityEngine.Events;
//This helps you rotate all selected objects look at target
public class Rotation_Helper : MonoBehaviour {
	public Transform[] objects;
	public Vector3 lookPosition;

	public void LookAtTarget() {
		// Replacing the target's height with each object's own y turns it only around the vertical
		// axis.
		Vector3 Flatten(Vector3 point, float height) {
			return new Vector3(point.x, height, point.z);
		}
		if (objects != null) {
			foreach (Transform t in objects) {
				if (t != null) {
					t.LookAt(Flatten(lookPosition, t.position.y));
				}
			}
		}
	}
}
