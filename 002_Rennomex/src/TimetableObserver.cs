/*
 * Subscribes to timetable messages and copies them into Incoming_Data. Each message holds one
 * object per weekday, and each day holds rooms with their subject entries. Every day present is
 * rebuilt room by room, and Incoming_Data.UpdateTimetable runs once after all seven days are
 * processed.
 */
using SimpleJSON;
using System;
using System.Collections.Generic;
using UnityEngine;

public class TimetableObserver : IObserver
{
    private TimetableManager _parent;

    public TimetableObserver(TimetableManager parent)
    {
        _parent = parent;
        UnityEngine.Object.FindObjectOfType<AsyncClient>().Subject.Attach("timetable", this);
    }

    public void Notify(string message)
    {
		void UpdateTimetableByDay(JSONNode data, int day)
		{
            // A missing day is skipped before clearing, so that day's earlier data stays in place.
            if (data == null)
            {
                return;
            }
            // Clearing first makes the rooms added below replace the day's old data instead of
            // adding to it.
            Incoming_Data.ClearDayTimeData(day);

            foreach (var keyValuePair in data["Rooms"])
            {
                JSONNode room = keyValuePair;
                List<Incoming_Data.TimetableEntry> entries =
                    new List<Incoming_Data.TimetableEntry>();

                foreach (var valuePair in room["Subject"])
                {
                    JSONNode event_ = valuePair;
                    // Start is parsed as hours, minutes and a UTC offset, e.g. "09:15 UTC+2"; a
                    // start time in another shape throws and aborts the rest of the message.
                    entries.Add(new Incoming_Data.TimetableEntry(
                        (string) event_["Name"],
                        (string) event_["Name_Eng"],
                        (string) event_["Teacher"],
                        DateTime.ParseExact(
                            (string) event_["Start"],
                            "HH':'mm 'UTC'z",
                            System.Globalization.CultureInfo.InvariantCulture),
                        room["Id"].ToString(),
                        (string) event_["Type"]));
                }

                Incoming_Data.TimetableEntry[] roomEntries = entries.ToArray();
                Incoming_Data.AddTimeDataRoom(
                    new Incoming_Data.RoomTimeData(
                        room["Id"].ToString(),
                        roomEntries), day
                );
            }
        }

        if (_parent.debugData) Debug.Log("SERVER.TIMETABLE: " + message);

        JSONNode jsonData = JSON.Parse(message);

        // The array order sets the day index passed on: 0 is Monday and 6 is Sunday.
        JSONNode[] days =
        {
            jsonData["Monday"],
            jsonData["Tuesday"],
            jsonData["Wednesday"],
            jsonData["Thursday"],
            jsonData["Friday"],
            jsonData["Saturday"],
            jsonData["Sunday"]
        };

        for (int i = 0; i < days.Length; i++)
        {
            UpdateTimetableByDay(days[i], i);
        }

        Incoming_Data.UpdateTimetable();
	}
}
