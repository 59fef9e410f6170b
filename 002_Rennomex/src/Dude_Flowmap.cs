/*
 * Keeps a grid of last-visit times over a square area in two layers, one for each floor, as a
 * singleton. World positions map to a flat index. Set stores a time, and Lookup turns the age
 * since that visit into heat that falls linearly from 1 to 0 over nodeHeatTime. The list is built
 * in Awake and rebuilt lazily if it is null or empty.
 */
using System.Collections.Generic;
using UnityEngine;

public class Dude_Flowmap : MonoBehaviour
{
    public static Dude_Flowmap instance;

    [Header("Flowmap (read heatmap)")]
    public float flowMapSize = 100;
    public int flowMapResolution = 100;
    public Vector2 offset;
    [Space]
    public float firstFloorStartHeight;
    public float secondFloorStartHeight = 10;
    [Space]
    public float nodeHeatTime;
    [HideInInspector]
    private List<float> _map;

    /// <summary>
    /// Cell count over both layers: a resolution of 100 gives 20000.
    /// </summary>
    int maxIndex;

    public void Awake()
    {
        CreateMap();
    }

    public float cellSize { get {  return flowMapSize / flowMapResolution; } }

    public List<float> map { 
        get 
        {
            // Lazy creation lets callers read the map before Awake has run.
            if (_map == null) CreateMap();
            if (_map.Count == 0) CreateMap();
            return _map; 
        } 
        set { _map = value; } 
    }
    void CreateMap()
    {
        if (instance != this && instance != null) Debug.LogError("There should only be one Dude_Flowmap!");
        instance = this;

        // Layer one fills the first resolution² entries and layer two the rest.
        maxIndex = flowMapResolution * flowMapResolution * 2;
        map = new List<float>(new float[maxIndex]);

    }

    void Update()
    {
        if (map.Count == 0) CreateMap();
    }

    public float GetValue(float visitTime)
    {
        // Unvisited cells hold 0, so their age equals Time.time. This early return keeps them
        // reading 0 before nodeHeatTime has passed. Otherwise, with nodeHeatTime 10, a visit at 20
        // read at 25 gives 0.5.
        if (Time.time < nodeHeatTime) return 0;
        return Mathf.Max(0, (nodeHeatTime - (Time.time - visitTime)) / nodeHeatTime);
    }

    public int GetIndex(Vector3 pos)
    {
        // Moves the map's corner to the origin; offset shifts the covered square. With size and
        // resolution 100 and no offset, (-49.5, 12, 0.2) becomes (0.5, 12, 50.2), which is cell 0
        // + 50·100, plus 10000 if 12 is at least the second floor height.
        pos = new Vector3(pos.x + offset.x + flowMapSize / 2, pos.y, pos.z + offset.y + flowMapSize / 2);
        //from 0
        float cellSize = flowMapSize / flowMapResolution;
        // Points outside the square, or beyond flowMapSize in |y|, fall to index 0, which both
        // Lookup overloads treat as no heat.
        if (pos.x > flowMapSize || pos.x < 0 || Mathf.Abs(pos.y) > flowMapSize || pos.z > flowMapSize || pos.z < 0) return 0;
        // Points at or above the second floor's start height use the second layer.
        return Mathf.FloorToInt(pos.x / cellSize) + Mathf.FloorToInt(pos.z / cellSize) * flowMapResolution + (pos.y >= secondFloorStartHeight ? flowMapResolution * flowMapResolution : 0);
    }

    public Vector2 ConvertIndexToXY(int index)
    {
        // The layer is dropped by the modulo: 15000 gives (0, 50).
        return new Vector2(index % flowMapResolution, index % (flowMapResolution * flowMapResolution) / flowMapResolution);
    }

    public Vector2 GetXY(Vector3 pos)
    {
        return ConvertIndexToXY(GetIndex(pos));
    }

    public Vector3 GetEntryCenter(int index)
    {
        // Out-of-range indices return the fixed point (30, 30, 30) instead of throwing.
        if (index >= maxIndex || index < 0) return Vector3.one * 30;
        //from xy middle to world
        float cellSize = flowMapSize / flowMapResolution;
        float offsetToMiddle = cellSize / 2;
        bool second = false;
        if (index >= flowMapResolution * flowMapResolution)
        {
            second = true;
            index -= flowMapResolution * flowMapResolution;
        }

        // Inverse of GetIndex at the cell centre, using the floor's start height as y: 15000 gives
        // (-49.5, second floor height, 0.5).
        return new Vector3(index % flowMapResolution * cellSize + offsetToMiddle - flowMapSize/2 - offset.x, second ? secondFloorStartHeight : firstFloorStartHeight, Mathf.FloorToInt(index / flowMapResolution) * cellSize + offsetToMiddle - flowMapSize/2 - offset.y);
    }

    public float Lookup(Vector3 pos)
    {
        return Lookup(GetIndex(pos));
    }
    public float Lookup(int index)
    {
        // Index 0 and out-of-range indices read as 0.
        if (index <= 0 || index >= maxIndex) return 0;
        return GetValue(map[index]);
    }

    public void Set(Vector3 pos)
    {
        int index = GetIndex(pos);
        if (index < 0 || index >= maxIndex) return;
        map[index] = Time.time;
    }

    /// <summary>
    /// These overloads take the clock value from the caller instead of reading Time.time.
    /// </summary>
    public void Set(Vector3 pos, float time)
    {
        int index = GetIndex(pos);
        if (index < 0 || index >= maxIndex) return;
        map[index] = time;
    }

    public float Lookup(int index, float time)
    {
        if (index <= 0 || index >= maxIndex) return 0;
        return GetValue(map[index], time);
    }
    public float Lookup(Vector3 pos, float time)
    {
        return Lookup(GetIndex(pos), time);
    }
    public float GetValue(float visitTime, float time)
    {
        if (time < nodeHeatTime) return 0;
        return Mathf.Max(0, (nodeHeatTime - (time - visitTime)) / nodeHeatTime);
    }
}
