/*
 * Singleton MonoBehaviour that drives an on-screen dashboard: a clock, a scrolling timetable list,
 * help-window toggles and a line graph. Start builds the graph and the entries once. Update
 * refreshes the clock, handles keys and scrolls the entries every frame. Entries are rebuilt from
 * Incoming_Data.instance room data and sorted by start time. EntryDataPoint reads colours from
 * UI_System.instance, so Awake must have set the instance first.
 */
using SharpConfig;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class UI_System : MonoBehaviour
{
    [Serializable]
    public struct GraphDataPoint
    {
        public int peeps;
        public System.DateTime time;

        public GraphDataPoint(int peeps, DateTime time)
        {
            this.peeps = peeps;
            this.time = time;
        }
    }

    [Serializable]
    public struct EntryDataPoint
    {
            public System.DateTime time;
            public string name_est;
            public string name_eng;
            public string roomName;
            public string educatorsName;
            public Color color;

        /// <summary>
        /// The colour is chosen in order. An entry that has already started gets onGoingColor, e.g.
        /// at 10:00 a 09:30 start is 30 minutes past. Otherwise "Seminar" or "Lecture" pick their
        /// colours, and any other classType gets practicColor.
        /// </summary>
        public EntryDataPoint(Incoming_Data.TimetableEntry entry)
        {
            this.name_est = entry.name_est;
            this.name_eng = entry.name_eng;
            this.roomName = entry.roomName;
            this.educatorsName = entry.educatorsName;
            this.time = entry.startTime;

            if ((Incoming_Data.instance.time - entry.startTime).TotalMinutes > 0)
            { color = UI_System.instance.onGoingColor; return; }
            if (entry.classType == "Seminar")
            { color = UI_System.instance.seminarColor; return; }
            if (entry.classType == "Lecture")
            { color = UI_System.instance.lectureColor; return; }
            color = UI_System.instance.practicColor;
        }
    }

    //Main variable
    public static UI_System instance;

    //General:
    [Header("References")]
    public GameObject simuUIParent;

    public enum LanguageEnum
    {
        Eesti, English
    }
    [Header("Language settings")]
    public LanguageEnum language;

    //Entries:
    [Header("Entries references")]
    public RectTransform entryMaskReference;
    public GameObject entryPrefab;
    public GameObject noClassesGameObject;
    public Color[] entryColors;
    public Color onGoingColor;
    public Color seminarColor;
    public Color lectureColor;
    public Color practicColor;

    [Header("Data (for debug)")]
    public List<EntryDataPoint> entryData = new List<EntryDataPoint>();

    //Weather:
    [Header("Weather references")]
    public Text temperatureReference;
    public Image weatherImageReferance;

    //Clock:
    [Header("Clock references")]
    public Text clockWeekReference;
    public Text clockDayReference;
    public Text clockDateReference;
    public Text clockTimeReference;

    //Help Window:
        public KeyCode toggleUIKey = KeyCode.P;
    [Header("Help window settings")]
        public float helpWindowPromptStartupTime = 15;

    [Header("Help window references")]
    public GameObject helpWindow;
    public GameObject helpWindowStartupPromt;
    /// <summary>
    /// Ensures the startup prompt is shown only once, after the navigation network is complete.
    /// </summary>
    bool helpTriggered;

    //Graph:
    [Header("Graph references")]
    public GameObject graphPoint;
    public GameObject graphLine;
    public GameObject graphText;
    public RectTransform graphBoxReference;
    public Text graphMaxValueReference;
    public Text graphMiddleValueReference;

    public List<GraphDataPoint> graphData = new List<GraphDataPoint>();

    [Header("Graph settings")]
    public float dynamicPointDistance = 30;
    [Space]
    public bool overwriteDynamicPointCount;
    [Range(3, 8)] public int graphDataPoints;
    public bool debugUpdate;

    private void Awake()
    {
        instance = this;
    }

    private void Start()
    {
        UpdateAllData();
    }
    private void Update()
    {
        if (Dude_Main.isNavNetworkComplete && !helpTriggered)
        {
            helpWindowStartupPromt.SetActive(true);
            // The delayed Destroy removes the prompt after helpWindowPromptStartupTime seconds;
            // the flag keeps later frames from touching it again.
            Destroy(helpWindowStartupPromt, helpWindowPromptStartupTime);
            helpTriggered = true;
        }

        UpdateClock();

        if (Input.GetKeyDown(toggleUIKey))
            simuUIParent.SetActive(!simuUIParent.active);

        ScrollEntries();

        if (Input.GetKeyDown(KeyCode.H))
            helpWindow.SetActive(!helpWindow.active);
    }

    private void UpdateAllData()
    {
        UpdateGraphData();
        UpdateEntriesData();
    }
    private void UpdateClock()
    {
        var date = Incoming_Data.instance.time;

        // Weeks start on Monday, and week 1 is the first week with at least four days in the new
        // year.
        int clockWeek = CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(date, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
        clockWeekReference.text = clockWeek.ToString();

        clockDateReference.text = $"{date:dd}";
        clockTimeReference.text = $"{date:HH:mm}";

        // DayOfWeek counts Sunday as 0; this maps the days to a Monday-first index from 0 to 6,
        // e.g. Sunday 0→7→6 and Monday 1→0.
        int dayIndex = (((int)(date.DayOfWeek) == 0) ? 7 : (int)(date.DayOfWeek))-1;

        string[] estonianDayNames = new string[] { "Esmasp","Teisip","Kolmap","Neljap","Reede","Laup","Pühap" };
        string[] englishDayNames = new string[] { "Mon","Tues","Wedn","Thur","Fri","Sat","Sun" };

        // Both language strings are written to the Language_Element every frame, so the day name
        // follows the date whichever language is active.
        clockDayReference.transform.GetComponent<Language_Element>().AddOrSetLanguage(Language_Switch.LanguageEnum.Eesti, estonianDayNames[dayIndex]);
        clockDayReference.transform.GetComponent<Language_Element>().AddOrSetLanguage(Language_Switch.LanguageEnum.English, englishDayNames[dayIndex]);
    }
    public void UpdateEntriesData()
    {
        entryData.Clear();
        // Classrooms are synced before the data is read, and only the first roomTimeDatas element
        // is used.
        Incoming_Data.instance.classController.SyncClassrooms();
        var shownEntries = new List<Incoming_Data.TimetableEntry>();
        foreach (Incoming_Data.RoomTimeData room in Incoming_Data.instance.roomTimeDatas[0].roomTimeDatas)
        {
            foreach (Incoming_Data.TimetableEntry entry in room.entries)
            {
                // Keeps entries that are in the future or started under 75 minutes ago, e.g. at
                // 10:00 an 08:50 start (70 min) is kept and an 08:40 start (80 min) is dropped.
                if ((Incoming_Data.instance.time - entry.startTime).TotalMinutes < 75)
                    shownEntries.Add(entry);
            }
        }
        // Sorted by ascending start time; UpdateEntries stacks index i higher, so the earliest
        // entry sits lowest.
        shownEntries.Sort((a, b) => a.startTime.CompareTo(b.startTime));
        entryData = shownEntries.Select(x => new EntryDataPoint(x)).ToList();

        UpdateEntries();
    }

    List<GameObject> entryObjects = new List<GameObject>();

    public float hardCodedEntryPrefabHeight = 60;
    void UpdateEntries()
    {
        noClassesGameObject.SetActive(entryData.Count == 0);

        // Previous entry objects are destroyed first, so repeated updates don't pile up
        // duplicates.
        for (int i = 0; i < entryObjects.Count; i++)
        {
            Destroy(entryObjects[i]);
        }
        entryObjects.Clear();

        float spacing = hardCodedEntryPrefabHeight;
        //Create all data based gameobjects
        for (int i = 0; i < entryData.Count; i++)
        {
            EntryDataPoint dataPoint = entryData[i];

            // Each entry is placed i × spacing above the mask's position, e.g. with a height of 60
            // entry 2 sits 120 units up.
            Vector3 pos = Vector3.up * i * spacing + entryMaskReference.transform.position;
            GameObject entryObject = Instantiate(entryPrefab, pos, Quaternion.identity, entryMaskReference.transform);
            // Mathf.Repeat cycles the base colours, e.g. with 3 colours entry 4 uses index 1. The
            // status colour is added component-wise on top of that base colour.
            entryObject.GetComponent<Image>().color = entryColors[(int)Mathf.Repeat(i, entryColors.Length)] + dataPoint.color;
            entryObject.transform.GetChild(0).GetComponent<Text>().text = $"{dataPoint.time:HH:mm}";
            entryObject.transform.GetChild(1).GetComponent<Language_Element>().AddLanguage(Language_Switch.LanguageEnum.Eesti, dataPoint.name_est);
            entryObject.transform.GetChild(1).GetComponent<Language_Element>().AddLanguage(Language_Switch.LanguageEnum.English, dataPoint.name_eng);
            entryObject.transform.GetChild(2).GetComponent<Text>().text = dataPoint.roomName;
            entryObjects.Add(entryObject);
        }
    }

    [Header("Entries settings")]
    public float entryScrollSpeed = 1;
    [Range(1, 5)] public int switchLanguaegsEveryThisManyScrolls = 2;

    void ScrollEntries()
    {
        // Assumes every entry is hardCodedEntryPrefabHeight tall; scrolling only happens when the
        // stack is taller than the mask.
        float stackHeight = hardCodedEntryPrefabHeight* entryObjects.Count;
        
        //Discard scrolling if all entries fit in to the mask
        if (stackHeight <= entryMaskReference.rect.height)
        {
            return;
        }

        for (int i = 0; i < entryObjects.Count; i++)
        {
            GameObject entryObject = entryObjects[i];

            // Moves each entry down at entryScrollSpeed units per second. Once an entry reaches
            // local y ≤ 0 it jumps up by the whole stack height, so the list loops like a belt.
            // For example, 5 entries of 60 give a stack of 300, and an entry at -0.5 moves to
            // 299.5.
            entryObject.transform.localPosition += Vector3.up * -entryScrollSpeed * Time.deltaTime;
            if (entryObject.transform.localPosition.y <= 0)
            {
                entryObject.transform.localPosition += Vector3.up * stackHeight;
            }
        }
    }
    public void UpdateGraphData()
    {
        graphData.Clear();
        // Fills 30 points with random counts from 0 to 1999 (the integer max is exclusive), all
        // stamped with the current time.
        for (int i = 0; i < 30; i++)
        {
            graphData.Add(new GraphDataPoint(UnityEngine.Random.Range(0, 2000), DateTime.Now));
        }
        UpdateGraph();
    }

    List<GameObject> graphObjects = new List<GameObject>();

    void UpdateGraph()
    {
        var graphRect = graphBoxReference.rect;
        // Counts how many points fit at dynamicPointDistance apart, e.g. a width of 300 / 30 = 10.
        // The override uses graphDataPoints instead, and either value is capped at
        // graphData.Count.
        var amountWeCanFitInWidthUsingDistanceBetweenEachOther = (int)(graphBoxReference.rect.width / dynamicPointDistance);
        var amountToCalculate = Mathf.Min(overwriteDynamicPointCount ? graphDataPoints : amountWeCanFitInWidthUsingDistanceBetweenEachOther, graphData.Count);

        var maxPeepCount = graphData.Max(x => x.peeps);

        // Each point gets an equal-width slot, and the y scale puts the largest count at the top
        // of the rect.
        var xSpacingRatio = graphRect.width / amountToCalculate;
        var ySpacingRatio = graphRect.height / maxPeepCount;

        graphMaxValueReference.text = maxPeepCount.ToString();
        // Integer division, so 1999 gives a middle label of 999.
        graphMiddleValueReference.text = (maxPeepCount / 2).ToString();

        for (int i = 0; i < graphObjects.Count; i++)
        {
            Destroy(graphObjects[i]);
        }
        graphObjects.Clear();

        // The zero vector marks "no previous point", so no line is drawn on the first pass.
        Vector3 lastPointPosition = default;

        for (int i = 0; i < amountToCalculate; i++)
        {
            //Order is key, its important we go from right to left for the arrow to look correctly on the graph
            //1, 2, 3, 4, 5, N
            //N, 5, 4, 3, 2, 1 -
            GraphDataPoint dataPoint = graphData[(graphData.Count - 1) - i];

            //Points
            Vector3 pointPosition = graphBoxReference.position + new Vector3((i * xSpacingRatio) + (xSpacingRatio / 2) + graphRect.xMin, (dataPoint.peeps * ySpacingRatio) + graphRect.yMin, 0);
            GameObject point = Instantiate(this.graphPoint, pointPosition, Quaternion.identity, graphBoxReference.transform);
            // Moved to the end of the sibling list so the point draws over lines that were created
            // earlier.
            point.transform.SetAsLastSibling();
            graphObjects.Add(point);

            //Text for bottom
            Vector3 textPosition = graphBoxReference.position + new Vector3((i * xSpacingRatio) + (xSpacingRatio / 2) + graphRect.xMin, -17.5f + graphRect.yMin, 0);
            GameObject text = Instantiate(this.graphText, textPosition, Quaternion.identity, graphBoxReference.transform);
            text.GetComponent<Text>().text = $"{dataPoint.time:HH:mm}";
            graphObjects.Add(text);

            //Line between points
            if (lastPointPosition != default)
            {
                //Position to spawn the line at
                Vector3 centerPoint = (pointPosition + lastPointPosition) / 2;

                GameObject line = Instantiate(this.graphLine, centerPoint, Quaternion.identity, graphBoxReference.transform);
                // The line is centred at the midpoint and rotated by the signed angle from +x to
                // the segment around z. Its width is set to the segment length, so it spans
                // exactly between the two points.
                line.transform.eulerAngles = new Vector3(0, 0, Vector3.SignedAngle(Vector3.right, (pointPosition - lastPointPosition), Vector3.forward));
                line.transform.GetComponent<RectTransform>().sizeDelta = new Vector2(Vector3.Distance(pointPosition, lastPointPosition), line.transform.GetComponent<RectTransform>().sizeDelta.y);

                // Moved to the start of the sibling list so the line draws behind the points.
                line.transform.SetAsFirstSibling();
                graphObjects.Add(line);
            }

            lastPointPosition = pointPosition;
        }
    }
}
