using System;
using System.Collections.Generic;

/// <summary>
/// Matches the {"array": ...} wrapper that OIS2Listener builds around each page.
/// </summary>
[Serializable]
public class Timetables
{
    public List<Timetable> array;
}
/// <summary>
/// One timetable as returned by the timetable endpoint; field names must match the JSON keys for
/// JsonUtility.
/// </summary>
[Serializable]
public class Timetable
{
    public string uuid;
    public TimetableInfo info; // Info about the year the timetable is for.
    public List<CourseData> course_events;
}

[Serializable]
public class TimetableInfo
{
    public TimetableYear year;
}

[Serializable]
public class TimetableYear
{
    public string code; //academic year code, e.g. 2020. 
}

[Serializable]
public class TimetableSemester
{
    public string code; //academic semester code, e.g. spring || autumn.
}

[Serializable]
public class CourseData
{
    public CourseInfo                 info; //Basic course info, e.g. name, version and course uuids
    public List<CourseEvents> events; //The actual events the course has
}

[Serializable]
public class CourseInfo
{
    public CourseTitle title;               //Titles of the course. one for english and one for estonian
    public string      course_uuid;         //identifier of the course
    public string      course_version_uuid; //identifier of the course version
    public string      course_code;         //identifier code of the course that is useful to human eyes. e.g. MTAT.08.027 Computer Vision (6ap)
}

[Serializable]
public class CourseTitle
{
    public string et;
    public string en;
}

/// <summary>
/// One scheduled occurrence pattern of a course; the time and place fields are kept as the server's
/// raw strings.
/// </summary>
[Serializable]
public class CourseEvents
{
    public string               uuid;
    public CourseEventState     state;
    public CourseEventTime      time;
    public CourseEventLocation  location;
    public CourseEventType      event_type;
    public List<string>         group_uuids;
}

[Serializable]
public class CourseEventType
{
    public string code;
}

[Serializable]
public class CourseEventState
{
    public string code;
}

/// <summary>
/// Dates and times are not parsed here; academic_weeks keeps the server's own notation.
/// </summary>
[Serializable]
public class CourseEventTime
{
    public Weekday weekday;
    public string  academic_weeks;
    public string  since_date;
    public string  until_date;
    public string  begin_time;
    public string  end_time;
}

[Serializable]
public class Weekday
{
    public string code;
}

[Serializable]
public class CourseEventLocation
{
    public string address;
}

/// <summary>
/// Group listing with capacity; current_size can be compared with max_size.
/// </summary>
[Serializable]
public class CourseGroups
{
    public List<CourseGroup> groups;
}

[Serializable]
public class CourseGroup
{
    public string uuid;
    public string title;
    public int    max_size;
    public int    current_size;
}
