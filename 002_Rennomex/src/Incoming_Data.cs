/*
 * Holds the scene's incoming data on one static instance: weather, room counts, a seven-day
 * timetable, the camera choice and a simulated clock. Observers write fields or lists and then
 * call static Update methods, which push the values to the classroom, camera, weather, UI and sun
 * controllers. Those methods throw until Awake has set instance. The simulated time is recomputed
 * every frame as the current time minus a stored offset.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System;

public class Incoming_Data : MonoBehaviour
{
    public static Incoming_Data instance;

    [Header("Time data")]
    public float timeScale = 1;

    [Header("References")]
    public Dude_Classroom_Manager classController; 
    public Camera_Main cameraController; 
    public Weather_Main weatherController;
    public Debug_FastFoward timeController; 
    public UI_System uiController; 
    public Rennomex.Sun_System sunController;

    [Header("Weather data")]
    public float temperature;
    public float cloudiness;
    public Sprite icon;
    public WeatherEnum weatherEvent;

    public enum WeatherEnum { Thunderstorn, Drizzle, Rain, Snow, Dunno, Clear, Cloudy }

    [Header("Room count data")]
    public List<RoomData> roomDatas = new List<RoomData>();

    [Header("Timetable data")]
    public DayTimeData[] roomTimeDatas;

    public TimeSpan timeDifferenceBetweenRealTimeAndSimuTime;
    public DateTime time;

    [Serializable]
    public struct TimetableEntry
    {
        public string name_est;
        public string name_eng;
        public string educatorsName;
        public DateTime startTime;
        public string roomName;
        public string classType;

        public TimetableEntry(string name_est, string name_eng, string educatorsName, DateTime startTime, string roomName, string classType)
        {
            this.name_est = name_est;
            this.name_eng = name_eng;
            this.educatorsName = educatorsName;
            this.startTime = startTime;
            this.roomName = roomName;
            this.classType = classType;
        }

    }

    [Serializable]
    public struct RoomTimeData
    {
        public string name;
        public TimetableEntry[] entries;

        public RoomTimeData(string name, TimetableEntry[] entries)
        {
            this.name = name;
            this.entries = entries;
        }
    }

    [Serializable]
    public class DayTimeData
    {
        public string name;
        public List<RoomTimeData> roomTimeDatas = new List<RoomTimeData>();
    }

    [Header("Camera data")]
    public int currentCameraIndex;

    [Serializable]
    public struct RoomData
    {
        public string name;
        public int peopleAmount;
        public RoomData(string name, int peopleAmount)
        {
            this.name = name;
            this.peopleAmount = peopleAmount;
        }
    }

    [Range(-1, 1)] public float currentCameraRange = -1;

    void Awake()
    {
        // Day slots are built in Awake, so static calls from other objects' Start find them.
        instance = this;
        StartUp();
    }

    public static void UpdateAll()
    {
        UpdateWeather();
        UpdateTimetable();
        UpdateTime();
        UpdateClassCounts();
        UpdateCamera();
    }

    void StartUp()
    {
        SetUpTime();

        CreateDayTimeDatas();
    }

    void Update()
    {
        UpdateSimuTime();
    }

#region WEATHER

    public static void UpdateWeather()
    {
        instance.weatherController.UpdateValues();
    }

    public static void UpdateWeatherIcon()
    {
        instance.uiController.weatherImageReferance.sprite = instance.icon;
        // Truncates toward zero: 21.7 shows "21 °C" and -3.6 shows "-3 °C".
        instance.uiController.temperatureReference.text = ((int)instance.temperature).ToString() + " °C";
    }

#endregion

#region TIMETABLE

    void CreateDayTimeDatas()
    {
        // Index 0 is Monday through index 6 Sunday; any other day value passed to the static
        // methods throws IndexOutOfRangeException.
        roomTimeDatas = new DayTimeData[7];

        for (int i = 0; i < roomTimeDatas.Length; i++)
            roomTimeDatas[i] = new DayTimeData();

        roomTimeDatas[0].name = "Monday";
        roomTimeDatas[1].name = "Tuesday";
        roomTimeDatas[2].name = "Wednesday";
        roomTimeDatas[3].name = "Thursday";
        roomTimeDatas[4].name = "Friday";
        roomTimeDatas[5].name = "Saturday";
        roomTimeDatas[6].name = "Sunday";
    }

    public static void AddTimeDataRoom(RoomTimeData room, int day)
    {
        // Rooms are appended, so repeated calls for the same day keep older copies unless
        // ClearDayTimeData runs first.
        instance.roomTimeDatas[day].roomTimeDatas.Add(room);
    }

    public static void ClearDayTimeData(int day)
    {
        instance.roomTimeDatas[day].roomTimeDatas.Clear();
    }

    public static void UpdateTimetable()
    {
        instance.classController.SyncClassrooms();
        // Only day 0, Monday's slot, is applied to the rooms.
        int day = 0;

        foreach (RoomTimeData entry in instance.roomTimeDatas[day].roomTimeDatas)
        {
            // Entry names are compared with quote marks around the room name, so room A101 matches
            // the entry named A101 with its quotes included.
            var room = instance.classController.classrooms.Find(x => "\"" + x.classroom.name + "\"" == entry.name);

            if (room != null)
            {
                List<TimetableEntry> entryList = entry.entries.ToList();
                // Sorting here makes the room's entries array run from the earliest to the latest
                // start.
                entryList.Sort((TimetableEntry a, TimetableEntry b) => a.startTime.CompareTo(b.startTime));
                room.classroom.entries = entryList.ToArray();
            }
        }

        instance.uiController.UpdateEntriesData();
    }

#endregion

#region SIMUTIME

    void UpdateSimuTime()
    {
        // With the zero offset set by SetUpTime, simulated time equals the local clock, and the
        // sun follows it each frame.
        time = System.DateTime.Now.Subtract(timeDifferenceBetweenRealTimeAndSimuTime);
        sunController.SetTime(time);
    }

    void SetUpTime()
    {
        timeDifferenceBetweenRealTimeAndSimuTime = DateTime.Now - DateTime.Now;
    }

    public static void UpdateTime()
    {
        // timeScale only reaches Unity when UpdateTime or UpdateAll runs, not when the field
        // changes.
        Time.timeScale = instance.timeScale;
    }

#endregion

#region CLASSCOUNT
    public static void ResetRoomData()
    {
        instance.roomDatas.Clear();
    }

    public static void AddRoomData(string name, int peopleAmount)
    {
        instance.roomDatas.Add(new RoomData(name, peopleAmount));
    }

    public static void UpdateClassCounts()
    {
        // Resyncing first removes entries without a live classroom link before names are compared.
        instance.classController.SyncClassrooms();

        foreach (RoomData entry in instance.roomDatas)
        {
            var room = instance.classController.classrooms.Find(x => x.classroom.name == entry.name);
            // Names must match exactly; data for unknown rooms is ignored, and rooms without data
            // keep their amount.
            if (room != null) room.peopleAmount = entry.peopleAmount;
        }
    }
#endregion

#region CAMERA

    public static void UpdateCamera()
    {
        // Index -1 means no fixed take: the range is forced to -1 and the current take is kept.
        if (instance.currentCameraIndex == -1)
        {
            instance.currentCameraRange = -1;
        }

        // Indices outside 0 to cameraTakes.Count - 1, other than -1, change nothing, e.g. index 5
        // with 3 takes.
        if (instance.currentCameraIndex >= 0 && instance.currentCameraIndex < instance.cameraController.cameraTakes.Count)
            instance.cameraController.SetCameraTake(instance.cameraController.cameraTakes[instance.currentCameraIndex], instance.currentCameraRange);
        else if (instance.currentCameraIndex == -1) 
            instance.cameraController.SetCameraTake(instance.cameraController.current, instance.currentCameraRange);
    }

#endregion

}
