/*
 * Serializable data containers for a classroom layout: a Classroom holds Rows, a Row holds Seats
 * and a Seat holds Things, each Thing being a GameObject prop with its position and rotation.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Classroom_Tool_Objects
{

    [Serializable]
    public class Classroom
    {
        public string className;
        public Vector3 start;
        public Vector3 end;
        public Transform worldParent;

        public Vector3 diag1 { get { return Vector3.zero; } }
        public Vector3 diag2 { get { return Vector3.zero; } }
        public Vector3 firstPoint;
        public Vector3 secondPoint;
        public Vector3 thirdPoint;
        public Vector3 rotationSpot;

        public List<Row> rows;
        public bool locked;

        /// <summary>
        /// A new Classroom has an empty row list and starts unlocked.
        /// </summary>
        public Classroom(Vector3 start, Vector3 end)
        {
            this.start = start;
            this.end = end;
            rows = new List<Row>();
            locked = false;
        }
    }
    [Serializable]
    public class Row
    {
        public List<Seat> seats;

        public Row()
        {
            seats = new List<Seat>();
        }
    }

    [Serializable]
    public class Seat
    {
        public Vector3 pos;
        public List<Thing> things;
        public List<Thing> extraSeats;

        public Seat(Vector3 pos)
        {
            this.pos = pos;
            things = new List<Thing>();
        }
    }

    [Serializable]
    public class Thing
    {
        public Vector3 pos;
        public Quaternion rot;
        public GameObject prop;

        /// <summary>
        /// Stores the prop reference as given; the GameObject itself is neither copied nor moved.
        /// </summary>
        public Thing(Vector3 pos, Quaternion rot, GameObject prop)
        {
            this.pos = pos;
            this.rot = rot;
            this.prop = prop;
        }
    }

}
