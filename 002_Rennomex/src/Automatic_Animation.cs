/*
 * Drives an Animator, such as a door's, from nearby presence in the flowmap. Configured line
 * segments in local space are turned into world-space sample points spaced one flowmap cell apart.
 * Automatic_Main calls Poke in turns; Poke switches the Animator on when any sample has a positive
 * flowmap value and also pokes the lights attached to this object.
 */
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(Animator))]
public class Automatic_Animation : MonoBehaviour
{
    /// <summary>
    /// Each line's start and end are given relative to this object: x along forward, z along right,
    /// y along up.
    /// </summary>
    public Line[] relativeSamplePositions = new Line[1];

    [System.Serializable]
    public class Line
    {
        public Vector3 start;
        public Vector3 end;

        public Line()
        {
            start = Vector3.zero;
            end = Vector3.zero;
        }
    }

    [HideInInspector]
    public List<Automatic_Light> automaticLights = new List<Automatic_Light>();

    Animator anim;

    public string activityAnimatorTriggerName;
    public string noActivityTriggerName;
    public string activityBoolName;


    Vector3[] samplePositions;

    void Awake()
    {
        // Clearing first makes ConvertPositions compute the samples fresh, because in play mode it
        // skips the work once the array is set.
        samplePositions = null;

        anim = GetComponent<Animator>();

        ConvertPositions();
    }

    Vector3 ToWorldSpace(Vector3 relative)
    {
        // Rotation and position are applied but scale is not, so offsets are in world units.
        return transform.forward * relative.x + transform.right * relative.z + transform.up * relative.y + transform.position;
    }

    void ConvertPositions()
    {
        // In play mode the samples are built once; in the editor they are rebuilt on every gizmo
        // draw so edits show at once.
        if (Application.isPlaying && samplePositions != null)
            return;

        List<Vector3> result = new List<Vector3>();

        foreach (var line in relativeSamplePositions)
        {
            Vector3 startPos = ToWorldSpace(line.start);
            Vector3 endPos = ToWorldSpace(line.end);

            Vector3 offsetPos = startPos;

            Vector3 dir = (endPos - startPos).normalized;
            float max = Vector3.Distance(startPos, endPos);

            // Steps along the line by one cell size and then always adds the end point. For
            // example, a 0.35 line with 0.1 steps samples at 0, 0.1, 0.2, 0.3 and 0.35. A
            // zero-length line yields only its end point.
            while (Vector3.Distance(offsetPos, startPos) < max)
            {
                result.Add(offsetPos);
                offsetPos += dir * (Dude_Flowmap.instance != null ? Dude_Flowmap.instance.cellSize : 0.1f);
            }
            result.Add(endPos);
        }
        
        samplePositions = result.ToArray();
    }

    void Start()
    {
        Automatic_Main.instance.Register(this);
    }

    /// <summary>
    /// Needs both Awake and the flowmap instance, since the flowmap is used here without a null
    /// check.
    /// </summary>
    public void Poke()
    {
        foreach (var item in samplePositions)
        {
            if (Dude_Flowmap.instance.Lookup(item) > 0)
            {
                UpdateAnimator(true);
                return;
            }
        }

        // No one around it
        UpdateAnimator(false);
    }

    void UpdateAnimator(bool on)
    {
        if (on)
        {
            // Lights are poked only on activity, so each light checks its own classrooms in turn.
            automaticLights.ForEach(x => x.Poke());
        }
        
        // A non-empty bool name takes precedence, and the triggers are then never set.
        if (activityBoolName != "")
        {
            anim.SetBool(activityBoolName, on);
            return;
        }

        // The trigger is set again on every poke, not just when the state changes.
        if (on)
            anim.SetTrigger(activityAnimatorTriggerName);
        else
            anim.SetTrigger(noActivityTriggerName);
    }

    private void OnDrawGizmosSelected()
    {
        ConvertPositions();

        // Yellow, white and green are for debugging in realtime
        // Red and blue are what are actually being converted into samples
        foreach (var item in samplePositions)
        {
            // Green spheres at flowmap cell size mean a flowmap is present; yellow spheres at 0.1
            // mean none is. White marks the center of the flowmap cell each sample falls into.
            Gizmos.color = Dude_Flowmap.instance != null ? Color.green : Color.yellow;
            Gizmos.DrawSphere(item, Dude_Flowmap.instance != null ? Dude_Flowmap.instance.cellSize : 0.1f);

            Gizmos.color = Color.white;
            if (Dude_Flowmap.instance != null)
                Gizmos.DrawSphere(Dude_Flowmap.instance.GetEntryCenter(Dude_Flowmap.instance.GetIndex(item)), 0.3f);
        }

        foreach (var item in relativeSamplePositions)
        {

            Gizmos.color = Color.blue;
            Gizmos.DrawSphere(ToWorldSpace(item.start), 0.2f);

            Gizmos.color = Color.red;
            Gizmos.DrawSphere(ToWorldSpace(item.end), 0.2f);
        }
    }

}
