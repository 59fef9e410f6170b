using System.Collections.Generic;
using UnityEngine;
using System.Linq;
public class ChildUnpacker : MonoBehaviour {
	public Transform obj;
    public string removeParentsWithThisName;
    public string righterName;
	public List<string> ignoreStr;


    public void Unpack() {
        // Children are copied first because reparenting while enumerating a Transform changes the
        // collection.
        List<Transform> list = new List<Transform>();
		foreach(Transform t in obj) {
			list.Add(t);
		}
		foreach(Transform t in list) {
            //move the children of matching parents up and remove the parent
			if(t.name.Contains(removeParentsWithThisName)) {
				List<Transform> l = new List<Transform>();
				foreach(Transform q in t) {
					l.Add(q);
				}
				foreach(Transform q in l) {
					q.SetParent(obj);
				}
				// DestroyImmediate is used because this runs in edit mode, where Destroy is not
				// allowed.
				DestroyImmediate(t.gameObject);
			}
		}
    }

    public void DoRight() {
        // FindObjectsOfTypeAll also returns inactive objects and assets, not just scene objects.
        foreach (Transform tra in UnityEngine.Resources.FindObjectsOfTypeAll<GameObject>().Where(obj => obj.name.Contains(righterName)).Select(x => x.transform)) {
            if (tra != null) {
                List<Transform> list = new List<Transform>();
                foreach(Transform t in tra) {
                    list.Add(t);
                }
                foreach (Transform t in list) {
                    // Children whose name contains an ignore string stay and are destroyed with
                    // the parent.
                    if (!ignoreStr.Exists(s => t.name.Contains(s))) {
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
