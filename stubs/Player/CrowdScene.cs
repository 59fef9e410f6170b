// Stands in for the crowd part of the Unity scene (V8, V9, V11): the objects Unity would load with
// their inspector values, the two data assets (nav network, animation atlas) read from Assets/ as
// JSON, and placeholder actor prefabs (two child MeshRenderers each). Weather_Effect_Snow, which
// every walking person pokes, comes from BuildEffects; Incoming_Data from BuildCore.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public static partial class Scene
{
    public static Dude_Main dudeMain;
    public static Dude_Classroom_Manager classroomManager;
    public static Automatic_Animation door;
    public static Automatic_Light doorLight;
    public static Loading_Screen loadingScreen;

    /// <summary>An asset as Unity loads it: its JSON from the Assets folder beside the program.</summary>
    public static T LoadAsset<T>(string file) =>
        JsonUtility.FromJson<T>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", file)));

    /// <summary>Adds a script to an inactive object, sets its inspector values, then wakes it (as a loaded scene does).</summary>
    static T AddScript<T>(GameObject gameObject, Action<T> inspector = null) where T : Component
    {
        bool active = gameObject.active;
        gameObject.SetActive(false);
        var script = (T)gameObject.AddComponent(typeof(T));
        inspector?.Invoke(script);
        gameObject.SetActive(active);
        return script;
    }

    static GameObject CrowdObject(string name, Vector3 position = default)
    {
        var gameObject = new GameObject { name = name };
        gameObject.transform.position = position;
        return gameObject;
    }

    /// <summary>A prefab whose children (or itself, with no children) carry a MeshRenderer.</summary>
    static GameObject CrowdPrefab(string name, params string[] children)
    {
        GameObject prefab = Prefab(name);
        if (children.Length == 0) prefab.AddComponent(typeof(MeshRenderer));
        foreach (string child in children)
        {
            GameObject part = CrowdObject(child);
            part.AddComponent(typeof(MeshRenderer));
            part.transform.SetParent(prefab.transform);
        }
        return prefab;
    }

    /// <summary>
    /// Builds the crowd. Call it after BuildCore (Incoming_Data) and before the first frame; the
    /// flowmap, atlas and renderer wake before Dude_Main, whose Awake starts the path calculation.
    /// </summary>
    public static void BuildCrowd()
    {
        AddScript<Dude_Flowmap>(CrowdObject("Dude_Flowmap"), f =>
        {
            f.flowMapSize = 100; f.flowMapResolution = 100;
            f.firstFloorStartHeight = 0; f.secondFloorStartHeight = 10; f.nodeHeatTime = 2;
        });
        AddScript<Dude_Groups>(CrowdObject("Dude_Groups"));
        AddScript<Animation_Atlas>(CrowdObject("Animation_Atlas"), a => a.data = LoadAsset<Animation_Data>("Animation_Data.json"));

        GameObject cameraObject = CrowdObject("Crowd render camera", new Vector3(0, 30, -30));
        cameraObject.transform.LookAt(new Vector3(0, 0, 2));
        var renderCamera = (Camera)cameraObject.AddComponent(typeof(Camera));
        renderCamera.enabled = false; // only culls the crowd; Camera.main stays the scene's camera
        AddScript<Dude_Renderer>(CrowdObject("Dude_Renderer"), r =>
        {
            r.renderCamera = renderCamera;
            r.actorPrefab = CrowdPrefab("Student", "Top", "Bottom");
            r.educatorPrefab = CrowdPrefab("Educator", "Top", "Bottom");
            r.workerPrefab = CrowdPrefab("Worker", "Top", "Bottom");
            r.actorsSceneParent = CrowdObject("Actors").transform;
            r.mainCanvas = UnityEngine.Object.FindObjectOfType<Canvas>();
        });
        dudeMain = AddScript<Dude_Main>(CrowdObject("Dude_Main"), m =>
        {
            m.data = LoadAsset<Pathfinding_data_scriptable_object>("Pathfinding_data.json");
            m.bubblePrefab = CrowdPrefab("Bubble");
            m.friendlinessCurve = new AnimationCurve(new Keyframe(0, -1), new Keyframe(1, 1));
            m.onlySpawnDudesWhereNotVisible = false;
        });

        GameObject managers = CrowdObject("Dude_Classroom_Manager");
        classroomManager = AddScript<Dude_Classroom_Manager>(managers, c =>
        {
            c.workplaceManager = AddScript<Dude_Workplace_Manager>(managers, w => w.jobs = new List<Dude_Workplace_Manager.WorkerJob>
            {
                new Dude_Workplace_Manager.WorkerJob { className = "Office_W", start = "08:00:00", end = "18:00:00" },
            });
            c.educatorManager = AddScript<Dude_Educator_Manager>(managers);
        });
        Incoming_Data.instance.classController = classroomManager;

        AddScript<Automatic_Main>(CrowdObject("Automatic_Main"), a => a.maxPokesPerFrame = 10);
        door = AddScript<Automatic_Animation>(CrowdObject("Door 1004", new Vector3(-9, 0, 2)), d =>
        {
            d.relativeSamplePositions = new[] { new Automatic_Animation.Line { start = new Vector3(0, 0, -1), end = new Vector3(0, 0, 1) } };
            d.activityBoolName = "IsOpen";
        });
        GameObject lamp = CrowdObject("Light 1004", new Vector3(-9, 3, 7));
        lamp.AddComponent(typeof(MeshRenderer));
        doorLight = AddScript<Automatic_Light>(lamp, l => { l.thisRoomDoor = door; l.effectedClassroomNames = new List<string> { "1004" }; });

        loadingScreen = AddScript<Loading_Screen>(CrowdObject("Loading_Screen"), s =>
        {
            s.iconRenderer = (Image)CrowdObject("Loading icon").AddComponent(typeof(Image));
            s.bgRenderer = (Image)CrowdObject("Loading background").AddComponent(typeof(Image));
            s.normalUI = (Animator)CrowdObject("Normal UI").AddComponent(typeof(Animator));
            s.otherBlursForFix = new Image[0];
            s.iconMax = 128; s.bgMax = 5; s.deltaTimeMultiplier = 0.25f; s.screenToggleKey = KeyCode.J;
        });
    }

    /// <summary>For the log: people, each classroom's seated count of its capacity (the Admin's count, at most the seats), loading screen, door, light.</summary>
    public static string CrowdStatus() =>
        "crowd " + dudeMain.dudes.Count + ", seated " +
        string.Join(" ", classroomManager.classrooms.Select(c => c.name + "=" + c.classroom.actors.Count + "/" + c.classroom.capacity)) +
        ", loading screen " + (loadingScreen.normalUI.GetBool("IsOn") ? "off" : "on") +
        ", door " + (door.GetComponent<Animator>().GetBool("IsOpen") ? "open" : "closed") +
        ", light " + (doorLight.debugValue ? "on" : "off");
}
