/*
 * Listens for "building" messages, each a JSON collection of rooms with a name and humanCount. It
 * replaces Incoming_Data's room counts with them, then pushes the counts to the classrooms.
 */
using System;
using UnityEngine;

public class CumulocityManager : MonoBehaviour
{
    CumulocityObserver listener;
    public bool debugData;

    private void Start()
    {
        listener = new CumulocityObserver(this);
    }
}

public class CumulocityObserver : IObserver
{
    private CumulocityManager _parent;

    public CumulocityObserver(CumulocityManager parent)
    {
        _parent = parent;
        UnityEngine.Object.FindObjectOfType<AsyncClient>().Subject.Attach("building", this);
    }

    public void Notify(string message)
    {
        // Clearing first makes each message a full replacement, not an update.
        Incoming_Data.ResetRoomData();

        if (_parent.debugData) Debug.Log("SERVER.CUMO: " + message);

        var data = SimpleJSON.JSON.Parse(message);

        foreach (var item in data)
        {
            // Int32.Parse throws on non-integer text, leaving only the rooms read so far in
            // roomDatas.
            int peopleCount = Int32.Parse(item.Value["humanCount"].Value);
            string name = item.Value["name"].Value;

            if (_parent.debugData) Debug.LogFormat("SERVER.CUMO: Calling Refactor with {0}, {1}", peopleCount, name);
            Incoming_Data.AddRoomData(name, peopleCount);
        }

        Incoming_Data.UpdateClassCounts();
    }
}
