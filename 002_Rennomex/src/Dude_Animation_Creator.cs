/*
 * Edits the animation list of one AnimationTask through a current entry, anim, that Add, Remove
 * and Increment move through; Init or Reset chooses the task.
 */
using System.Collections.Generic;
using UnityEngine;

public class Dude_Animation_Creator : MonoBehaviour
{
    [Header("Settings...")]
    public string editableName;
    public Transform dummy;

    public Dude_Task.AnimationTask task;
    public Dude_Task.AnimationTask.Anim anim;

    public void Start()
    {
        dummy.gameObject.SetActive(false);
    }

    public void Increment(int i)
    {
        int index = task.animations.IndexOf(anim);
        // Wraps around: with 3 entries, index 0 and i = -1 gives Mathf.Repeat(-1, 3) = 2.
        anim = task.animations[(int)Mathf.Repeat(index + i, task.animations.Count)];
    }

    public void Add(Vector3 pos)
    {
        task.animations.Add(new Dude_Task.AnimationTask.Anim());
        anim = task.animations[task.animations.Count - 1];
        anim.pos = pos;
    }

    public void Remove()
    {
        task.animations.Remove(anim);

        // After a removal, the first entry becomes current, or null when the list is empty.
        if (task.animations.Count == 0) anim = null;
        else anim = task.animations[0];
    }

    public void Reset()
    {
        task = null;
        anim = null;
    }

    public void Init(Dude_Task.AnimationTask newTask)
    {
        task = newTask;

        if (task == null)
        {
            Reset();
            return;
        }

        // A null list is replaced so that later Add calls work.
        if (task.animations == null) task.animations = new List<Dude_Task.AnimationTask.Anim>();

        if (task.animations.Count == 0)
        {
            anim = null;
            return;
        }

        anim = task.animations[0];
    }
}
