/*
 * Turns a room light's emission on while any linked classroom task has actors. Start caches the
 * material's emission color and attaches the light to its door's Automatic_Animation. That
 * component pokes this light whenever it sees activity, and the light then checks its classrooms.
 * AutoConfigure links the nearest class task and the nearest door by distance.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[RequireComponent(typeof(Light))]
public class Automatic_Light : MonoBehaviour
{
    [Header("References")]
    public Automatic_Animation thisRoomDoor;
    public List<string> effectedClassroomNames;

    [HideInInspector]
    public Dude_Task.Task[] classrooms;

    MeshRenderer renderer;
    Color emmisionColor;

    public bool debugValue;


    void Start()
    {
        // Any failure during setup, such as a missing renderer or door, is caught, and only the
        // object's name is logged.
        try
        {
            renderer = GetComponent<MeshRenderer>();
            emmisionColor = renderer.material.GetColor("_EmissionColor");


            thisRoomDoor.automaticLights.Add(this);

            Sync();
            SetValue(false);
        }
        catch
        {
            Debug.LogError(transform.name);
        }
    }

    public void Sync()
    {
        classrooms = null;
        if (Dude_Main.instance != null)
        {
            // Names with no matching task are dropped, so the array holds only tasks that were
            // found.
            classrooms = effectedClassroomNames.Select(x => Dude_Main.instance.tasks.Find(y => y.name == x)).Where(x => x != null).ToArray();
        }

    }

    public void SetValue(bool value)
    {
        // Off means black emission; the cached color is restored when the light is turned on.
        DynamicGI.SetEmissive(renderer, value ? emmisionColor : Color.black);
        debugValue = value;
    }

    public void AutoConfigure()
    {
        effectedClassroomNames.Clear();

        // Picks the "Class" task whose node lies nearest to this light. Aggregate throws if there
        // are no class tasks.
        Dude_Task.Task closest = Dude_Main.instance.tasks.Where(x => x.GetType() == "Class").Aggregate((a, b) => Vector3.Distance(GetPosFromID(a.id), transform.position) < Vector3.Distance(GetPosFromID(b.id), transform.position) ? a : b);
        effectedClassroomNames.Remove(closest.name);
        effectedClassroomNames.Add(closest.name);

        // The nearest Automatic_Animation in the scene becomes this room's door.
        thisRoomDoor = (FindObjectsOfType(typeof(Automatic_Animation)) as Automatic_Animation[]).Aggregate((a, b) => Vector3.Distance(a.transform.position, transform.position) < Vector3.Distance(b.transform.position, transform.position) ? a : b);

        Sync();
    }

    static Vector3 GetPosFromID(int taskId)
    {
        // Uses the position of the first node whose task id matches.
        return Dude_Main.instance.nodes.Find(x => x.task == taskId).pos;
    }

    public void Poke()
    {
        // Builds the links on first use if Start has not done so.
        if (classrooms == null)
            Sync();

        foreach (var item in classrooms)
        {
            if (item.actors.Count > 0)
            {
                SetValue(true);
                return;
            }
        }

        SetValue(false);
    }

}
