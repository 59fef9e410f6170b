using UnityEngine;
//Those scripts are only for editor edit
public class Classroom_Helper : MonoBehaviour {
    
}
