/*
 * Sets the occupancy of named class tasks from fixed daily job hours: 100 inside a job's window
 * and 0 outside it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Dude_Workplace_Manager : MonoBehaviour
{
    [Serializable]
    public class WorkerJob
    {
        public string className;
        public string start;
        public string end;

        public DateTime jobTimeStart;
        public DateTime jobTimeEnd;

        [HideInInspector] public Dude_Task.ClassTask task;
    }

    [Header("Jobs")]
    public List<WorkerJob> jobs = new List<WorkerJob>();

    public void Awake()
    {
        foreach (var job in jobs)
        {
            // ParseExact needs "HH:mm:ss" text and throws FormatException otherwise; only the time
            // of day is used later.
            job.jobTimeStart = DateTime.ParseExact(job.start, "HH':'mm':'ss", null, System.Globalization.DateTimeStyles.None);
            job.jobTimeEnd = DateTime.ParseExact(job.end, "HH':'mm':'ss", null, System.Globalization.DateTimeStyles.None);
        }
    }

    public void Poke()
    {
        void SyncJob(WorkerJob j)
        {
            if (Dude_Main.instance == null) return;
            if (Dude_Main.instance.tasks == null) Dude_Main.LoadTasks();
            j.task = Dude_Main.instance.tasks.Find(x => x.name == j.className) as Dude_Task.ClassTask;
        }

        DateTime currentTime = Incoming_Data.instance.time;

        foreach (WorkerJob job in jobs)
        {
            // A missing or renamed link is looked up again, and the room is not updated in that
            // Poke. A task that is not a ClassTask stays null and is looked up every time.
            if (job.task?.name != job.className) SyncJob(job);
            else if (job.jobTimeStart.TimeOfDay <= currentTime.TimeOfDay && currentTime.TimeOfDay < job.jobTimeEnd.TimeOfDay)
                job.task.UpdateClassroom(100);
            else
                job.task.UpdateClassroom(0);
        }
    }
}
