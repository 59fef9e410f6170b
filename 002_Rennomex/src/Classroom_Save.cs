/*
 * A ScriptableObject asset, created from the editor's asset menu, that holds a list of classrooms.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "DBV_Classroom_tool_save_file", menuName = "Delta/Belratra/Classroom_tool_Data")]
public class Classroom_Save : ScriptableObject
{
    public List<Classroom_Tool_Objects.Classroom> classes = new List<Classroom_Tool_Objects.Classroom>();
}
