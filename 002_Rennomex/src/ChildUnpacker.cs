/*
 * Flattens transform hierarchies. Unpack takes each direct child of obj whose name contains
 * removeParentsWithThisName, moves its children up to obj and destroys it. DoRight does the same
 * for every GameObject returned by Resources.FindObjectsOfTypeAll whose name contains righterName,
 * moving its children to its own parent unless their name contains an ignoreStr entry.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
public class ChildUnpacker : MonoBehaviour {
	public Transform obj;
    public string removeParentsWithThisName;
    public string righterName;
	public List<string> ignoreStr;


    public void Unpack() {
        // Children are copied to a list first because SetParent and DestroyImmediate change the
        // hierarchy while it is being enumerated.
        List<Transform> children = new List<Transform>();
		foreach(Transform t in obj) {
			children.Add(t);
		}
		foreach(Transform t in children) {
            //move the children of matching parents up and remove the parent
			if(t.name.Contains(removeParentsWithThisName)) {
				List<Transform> grandChildren = new List<Transform>();
				foreach(Transform q in t) {
					grandChildren.Add(q);
				}
				foreach(Transform q in grandChildren) {
					q.SetParent(obj);
				}
				DestroyImmediate(t.gameObject);
			}
		}
    }

    public void DoRight() {
        foreach (Transform tra in UnityEngine.Resources.FindObjectsOfTypeAll<GameObject>().Where(x => x.name.Contains(righterName)).Select(x => x.transform)) {
            if (tra != null) {
                List<Transform> children = new List<Transform>();
                foreach(Transform t in tra) {
                    children.Add(t);
                }
                foreach (Transform t in children) {
                    if (!ignoreStr.Exists(s => t.name.Contains(s))) {
                        // Ignored children stay under tra and are destroyed along with it.
                        t.SetParent(tra.parent);
                    }
                }
                try {
                    DestroyImmediate(tra.gameObject);
                } catch {
                }
            }
        }
    }
}
