using SimpleJSON;
using UnityEngine;

//these are almost complete replicas of the actual data structures
//but only partial.
#region OIS Json Data Structure Replicas

[System.Serializable]
public class AcademicYearData
{
    /// <summary>
    /// Field names match the JSON keys, because JsonUtility maps fields by name.
    /// </summary>
    public AcademicYear academic_year;
    public AcademicYearSeason autumn;
    public AcademicYearSeason spring;
}

[System.Serializable]
public class AcademicYear
{
    /// <summary>
    /// This code becomes the academic_year filter in the timetable requests.
    /// </summary>
    public string code;
}

[System.Serializable]
public class AcademicYearSeason
{
    public string start;
    public string end;
    public AcademicYearName name;
}

[System.Serializable]
public class AcademicYearName
{
    public string code;
}

#endregion
