/*
 * Pairs each non-workplace class task with the animation task named "E_" plus its name, for
 * example room A101 with E_A101. Each Poke opens or closes that educator from the room's closed
 * slots and timetable. Rooms without such an animation are left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Dude_Educator_Manager : MonoBehaviour
{
    [Serializable]
    public class Classroom
    {
        public Dude_Task.ClassTask room;
        public Dude_Task.AnimationTask teacher;

        public Classroom(Dude_Task.ClassTask room, Dude_Task.AnimationTask teacher)
        {
            this.room = room;
            this.teacher = teacher;
        }
    }

    [Header("Rooms")]
    public List<Classroom> rooms = new List<Classroom>();
    private bool syncRooms = true;
    public bool setAllEducatorsToOpen;

    public void Poke()
    {
        bool IsThereAnOngoingClass(Dude_Task.ClassTask t)
        {
            if (t.entries != null)
                foreach (Incoming_Data.TimetableEntry item in t.entries)
                {
                    // diff is the minutes from the entry's start to now; a value between -90 and 0
                    // means the entry starts within the next 90 minutes, e.g. time 10:00 and start
                    // 11:00 gives -60.
                    double diff = (Incoming_Data.instance.time - item.startTime).TotalMinutes;
                    if (diff > -90 && diff < 0) return true;
                }

            // With no entry in that window, the result depends only on closedSlots being above 7.
            return t.closedSlots > 7;
        }

        void SyncRooms()
        {
            rooms.Clear();
            IEnumerable<Dude_Task.Task> classes = Dude_Main.instance.tasks.Where(x => x.GetType() == "Class" && !x.name.Contains("_W"));
            List<Dude_Task.Task> animations = Dude_Main.instance.tasks.Where(x => x.GetType() == "Animation" && x.name.Contains("E_")).ToList();
            foreach (Dude_Task.Task item in classes)
            {
                Dude_Task.Task teacher = animations.Find(x => x.name == "E_" + item.name);
                if (teacher != null) rooms.Add(new Classroom(item as Dude_Task.ClassTask, teacher as Dude_Task.AnimationTask));
            }
        }

        if (syncRooms) SyncRooms();
        foreach (Classroom item in rooms)
        {
            if (item.room == null)
            {
                // A broken link asks for a rebuild and skips the rest of this Poke.
                syncRooms = true;
                return;
            }

            if (item.teacher == null)
            {
                syncRooms = true;
                return;
            }

            bool aboutToStart = item.room.closedSlots > 1;
            bool hourAndAHalfOngoing = IsThereAnOngoingClass(item.room);

            item.teacher.SetOpen((aboutToStart && hourAndAHalfOngoing) || setAllEducatorsToOpen);
        }
    }
}
