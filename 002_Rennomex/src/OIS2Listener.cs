/*
 * Fetches timetable data for the current academic year from a web API in two chained coroutine
 * stages. The first stage gets the academic year and stores it in academicYear. Only if that
 * succeeds does GetAllCourses page through the timetable endpoint with POST requests, because each
 * request body needs the year code. The pages are parsed with SimpleJSON, merged into one list and
 * written to the log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using SimpleJSON;
using UnityEngine;
using UnityEngine.Networking;

public class OIS2Listener : MonoBehaviour
{
    [Serializable]
    protected class YearData
    {
        public YearDataFilter filter;
        public int            start;
        public int            take;
    }

    [Serializable]
    protected class YearDataFilter
    {
        public string academic_year;
        public string semester;
        public string timetable_type;
    }

    public          AcademicYearData academicYear;
    public  bool debugData = false;

    public bool up;

    private string address = "Example Street 1";
    private string URL     = "https://study-info.example/";

    void Update()
    {
        // Acts as a one-shot trigger: the flag is cleared before the fetch starts, so setting it
        // once starts one fetch.
        if (up)
        {
            up = false;
            updateCoursesInBuilding();
        }
    }

    public void updateCoursesInBuilding()
    {
        StartCoroutine(updateAcademicYearInfo());
    }

    IEnumerator updateAcademicYearInfo()
    {
        string urlToDataBase = URL + "api/academic/year";
        Debug.Log(urlToDataBase);
        using (UnityWebRequest webRequest = UnityWebRequest.Get(urlToDataBase))
        {
            yield return webRequest.SendWebRequest();

            if (webRequest.isNetworkError || webRequest.isHttpError)
            {
                Debug.Log("Couldnt get academic year info: " + webRequest.error);
            }
            else
            {
                Debug.Log(webRequest.downloadHandler.text);
                // JsonUtility fills only the fields declared in AcademicYearData, and the course
                // fetch started next reads academic_year from it.
                academicYear = JsonUtility.FromJson<AcademicYearData>(webRequest.downloadHandler.text);
                StartCoroutine(GetAllCourses());
            }
        }
    }

    IEnumerator GetAllCourses()
    {
        List<JSONNode> timetableData      = new List<JSONNode>();
        int            batchSize          = 100;
        int            courseGettingIndex = 1;

        // Pages are fetched one after another, at most 100 of them. With batchSize 100 and the
        // index starting at 1, the bodies ask for start 1, 101, 201 and so on.
        for (int i = 0; i < 100; i++)
        {
            YearData yearBody = MakeYearDataRequestBody(courseGettingIndex, batchSize);
            using var request = MakeYearDataRequest(yearBody);
            courseGettingIndex += batchSize;

            yield return request.SendWebRequest();

            // A failed page is logged and the loop moves on to the next offset.
            if (request.isNetworkError || request.isHttpError)
            {
                Debug.LogError("SERVER.ÕIS: Error near getting courses: " + request.error);
            }
            else
            {
                string text = request.downloadHandler.text;
                
                // An empty array, or any reply shorter than ten characters, ends the paging.
                if (text == "[ ]" || text.Length < 10)
                {
                    break;
                }

                // The reply is a bare array, so it is wrapped under an array key to give the
                // parser an object at the root.
                string jsonEncapsulatedArray = "{ \"array\": " + text + "}";

                if (debugData)  Debug.Log("SERVER.ÕIS: " + jsonEncapsulatedArray);
                
                timetableData.Add(JSON.Parse(jsonEncapsulatedArray));
            }
        }
        
        Debug.Log("SERVER.ÕIS: Completed downloading data");

        List<JSONNode> timetables = new List<JSONNode>();

        foreach (var jsonNode in timetableData)
        {
            foreach (var node in jsonNode)
            {
                timetables.Add(node);
            }
        }
        
        foreach (var jsonNode in timetables)
        {
            Debug.Log(jsonNode);
        }
    }

    private UnityWebRequest MakeYearDataRequest(YearData body)
    {
        UploadHandlerRaw uploadHandler =
            new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonUtility.ToJson(body)));
        // The empty body from Post is replaced by a raw UTF-8 upload of the serialized YearData.
        var request       = UnityWebRequest.Post(URL + "api/timetable", "");
        request.uploadHandler                = uploadHandler;
        request.uploadHandler.contentType    = "application/json";
        request.SetRequestHeader("Content-Type", "application/json");
        request.SetRequestHeader("Accept",       "application/json");
        return request;
    }

    private YearData MakeYearDataRequestBody(int startIndex, int batchSize)
    {
        YearDataFilter filter = new YearDataFilter();
        // Needs academicYear to be filled by updateAcademicYearInfo first. The semester and
        // timetable type are fixed values.
        filter.academic_year  = academicYear.academic_year.code;
        filter.semester       = "spring";
        filter.timetable_type = "1";

        return new YearData()
        {
            filter = filter, start = startIndex, take = batchSize
        };
    }
}
