/*
 * Subscribes to time messages from the AsyncClient. It stores the received time scale and the
 * offset between local time and the simulated clock, e.g. "14*05*30" read as 14:05:30 today.
 */
using System;
using SimpleJSON;
using UnityEngine;

public class TimeObserver : IObserver
{
    private TimeManager _parent;

    public TimeObserver(TimeManager parent)
    {
        _parent = parent;
        UnityEngine.Object.FindObjectOfType<AsyncClient>().Subject.Attach("time", this);
    }

    public void Notify(string message)
    {
        if(_parent.debugData) Debug.Log("SERVER.TIME: " + message);

        JSONNode jsonData = JSON.Parse(message);
        int timeScale = jsonData["timeScale"].AsInt;
        DateTime time = DateTime.ParseExact(jsonData["time"].Value, "HH'*'mm'*'ss",
            System.Globalization.CultureInfo.InvariantCulture);
        Incoming_Data.instance.timeScale = timeScale;

        // The parsed time carries today's date, so the offset is local now minus that time of day.
        Incoming_Data.instance.timeDifferenceBetweenRealTimeAndSimuTime = DateTime.Now - time;
        Incoming_Data.UpdateTime();
    }
}
