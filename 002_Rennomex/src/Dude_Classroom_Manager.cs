/*
 * Mirrors every "Class" task into an IdealClassroom that holds the number of people wanted for it.
 * Each frame it pushes that count into the task, except for workplace rooms, which copy the task's
 * capacity instead. Once the navigation network is complete, it sets every room to 100000 a single
 * time and also drives the workplace and educator managers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Dude_Classroom_Manager : MonoBehaviour
{
    /// <summary>
    /// Static, so the one-time setup is shared by all instances.
    /// </summary>
    static bool setupDone = false;

    [Serializable]
    public class IdealClassroom
    {
        public Dude_Task.ClassTask classroom;
        public int peopleAmount;
        [HideInInspector] public string name;
        public bool isWorkplace;

        public IdealClassroom(Dude_Task.ClassTask classroom)
        {
            this.classroom = classroom;
            peopleAmount = classroom.capacity;
            name = classroom.name;
            // A name containing "_W" marks a workplace; Poke then reads capacity back instead of
            // pushing peopleAmount.
            isWorkplace = classroom.name.Contains("_W");
        }
    }

    public List<IdealClassroom> classrooms = new List<IdealClassroom>();
    public Dude_Workplace_Manager workplaceManager;
    public Dude_Educator_Manager educatorManager;

    private void Update()
    {
        Poke();
    }
    void Poke()
    {
        if (!setupDone && Dude_Main.isNavNetworkComplete) SetUp();
        if (classrooms.Count == 0) SyncClassrooms();

        foreach (var item in classrooms)
        {
            if (item.classroom == null)
            {
                // Poke recurses through SyncClassrooms, so this pass stops here.
                SyncClassrooms();
                break;
            }

            if (!item.isWorkplace) item.classroom.UpdateClassroom(item.peopleAmount);
            else item.peopleAmount = item.classroom.capacity;
        }

        if (Dude_Main.isNavNetworkComplete) workplaceManager.Poke();
        if (Dude_Main.isNavNetworkComplete) educatorManager.Poke();
    }
    void SetUp()
    {
        // Set before syncing, because SyncClassrooms calls Poke, which would otherwise run SetUp
        // again.
        setupDone = true;

        classrooms.Clear();
        SyncClassrooms();

        // Every room starts effectively full (100000) until real occupancy data overwrites
        // peopleAmount; data that arrived before the setup is applied again.
        classrooms.ForEach(x => x.peopleAmount = 100000);
        Incoming_Data.UpdateClassCounts();
    }

    public void SyncClassrooms()
    {
        if (Dude_Main.instance == null)
        {
            Debug.LogError("DUDE: Dude_Main instance is null. FIX: Open Dude_Main scene script in editor inspector or play - should be under 'PASSIVE MONOBEHAVIOURS'");
            return;
        }

        if (classrooms == null) classrooms = new List<IdealClassroom>();
        if (Dude_Main.instance.tasks == null) Dude_Main.LoadTasks();

        // Links are cleared and matched again by name, so existing entries keep their peopleAmount
        // and only new tasks start at capacity; entries left unmatched are removed.
        classrooms.ForEach(x => { x.classroom = null; });

        foreach (Dude_Task.ClassTask item in Dude_Main.instance.tasks.Where(y => y.GetType() == "Class").Select(y => y as Dude_Task.ClassTask))
        {
            IdealClassroom cr = classrooms.Find(z => z.name == item.name);
            if (cr == null) classrooms.Add(new IdealClassroom(item));
            else cr.classroom = item;
        }

        classrooms.RemoveAll(x => x.classroom == null);
        // With no class tasks Poke would sync again, and so on without end.
        if (classrooms.Count > 0) Poke();
    }
}
