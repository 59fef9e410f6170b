// Stands in for the Unity scene: its objects, components, inspector values and the references between
// them, made in code. Missing art is a blank placeholder. Other parts of this class (CrowdScene.cs,
// EffectsScene.cs) add theirs after BuildCore; the first frame (Start) runs once all are built.
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public static partial class Scene
{
    /// <summary>Parent of the core objects; inactive while they are built, so their scripts wake (Awake) with their inspector values set.</summary>
    public static GameObject root;
    public static AsyncClient client;
    public static UI_System ui;
    public static Camera_Main cameraMain;
    public static Weather_Main weather;
    public static Debug_FastFoward timeKeys;

    static GameObject Make(string name, GameObject parent, bool active = true)
    {
        var g = new GameObject { name = name };
        if (parent != null) g.transform.SetParent(parent.transform);
        g.SetActive(active);
        return g;
    }

    static T Add<T>(GameObject g) where T : Component => (T)g.AddComponent(typeof(T));

    static GameObject Prefab(string name)
    {
        var g = new GameObject { name = name };
        EngineLoop.MakePrefab(g);
        return g;
    }

    static Text UIText(string name, GameObject parent) => Add<Text>(Make(name, parent));

    static RectTransform Rect(GameObject g, float width, float height)
    {
        var r = (RectTransform)g.AddComponent(typeof(RectTransform));
        r.sizeDelta = new Vector2(width, height);
        return r;
    }

    /// <summary>
    /// The scene's core, awake when this returns: the server client and its managers, the data hub and the
    /// controllers it names (the classrooms come from BuildCrowd), the UI, camera, weather, language and sun.
    /// </summary>
    public static void BuildCore()
    {
        root = Make("Core", null, false);

        GameObject cameraObject = Make("Main Camera", root);
        Add<Camera>(cameraObject);
        cameraObject.transform.position = new Vector3(0, 40, -60);
        cameraObject.transform.eulerAngles = new Vector3(30, 0, 0);
        var cameraAnimation = Add<Animation>(cameraObject);

        GameObject building = Make("Building", root);
        cameraMain = Add<Camera_Main>(Make("Camera_Main", root));
        cameraMain.secondFloor = Make("SecondFloor", building);
        cameraMain.firstFloorTallWalls = Make("FirstFloorTallWalls", building);
        cameraMain.secondFloorTallWalls = Make("SecondFloorTallWalls", building);
        cameraMain.secondFloorRoof = Make("SecondFloorRoof", building);
        cameraMain.cameraAnimation = cameraAnimation;
        cameraMain.tallWallMaterial = new Material((Shader)null) { name = "TallWall" };
        cameraMain.sideSigns = new[] { Make("SideSign_1", building), Make("SideSign_2", building) };
        cameraMain.freeCameraSwitchKey = KeyCode.C;
        cameraMain.freeCamSpeed = 10;
        cameraMain.freeCamDamp = 1.2f;
        Camera_Main.CameraTake Take(string name, float seconds, KeyCode key, bool upstairs) => new Camera_Main.CameraTake
        {
            name = name, secondFloorActive = upstairs, firstFloorTallWallsActive = !upstairs, secondFloorTallWallsActive = upstairs,
            secondFloorRoofActive = false, tallWallFadeDistance = 30, groundSignsActive = !upstairs, sideSignsActive = upstairs,
            doPlaneCulling = true, doFloorCulling = true, cameraAnimationClip = new AnimationClip { name = name, length = seconds },
            chance = 1, debugKeyCodeToHopToThisTake = key,
        };
        cameraMain.cameraTakes.Add(Take("Overview", 40, KeyCode.U, true));
        cameraMain.cameraTakes.Add(Take("FirstFloor", 30, KeyCode.I, false));
        cameraMain.cameraTakes.Add(Take("SecondFloor", 30, KeyCode.O, true));
        cameraMain.cameraTakes[0].secondFloorRoofActive = true;

        // Weather_Main reads Weather_Effect_Snow.instance every frame: the snow and the other effects come from BuildEffects.
        GameObject weatherObject = Make("Weather_Main", root);
        weather = Add<Weather_Main>(weatherObject);
        weather.snowGroundGameObject = Make("SnowGround", weatherObject, false);
        weather.snowFallGameObject = Make("SnowFall", weatherObject, false);
        weather.cloudsGameObject = Make("Clouds", weatherObject);
        weather.grassToggleKey = KeyCode.G;
        weather.snowGroundToggleKey = KeyCode.N;
        weather.snowFallToggleKey = KeyCode.T;
        weather.cloudsToggleKey = KeyCode.V;

        timeKeys = Add<Debug_FastFoward>(Make("Debug_FastFoward", root));
        timeKeys.holdForFastTime = KeyCode.F;
        timeKeys.holdForSlowTime = KeyCode.L;
        timeKeys.reduceTime = KeyCode.Z;
        timeKeys.addTime = KeyCode.X;
        timeKeys.resetTime = KeyCode.R;
        timeKeys.toggleBlueprints = KeyCode.B;
        timeKeys.blueprints = Make("Blueprints", building);

        Add<Language_Switch>(Make("Language_Switch", root));
        var sun = Add<Rennomex.Sun_System>(Make("Sun", root));
        Add<Light>(sun.gameObject);

        ui = BuildUI();
        // After the UI's canvas, which stays the first: the classroom signs (V5), shown by the takes as ground signs (V6).
        cameraMain.groundSigns = new[] { ClassSign("1004", -9, building), ClassSign("1005", 9, building) };

        var data = Add<Incoming_Data>(Make("Incoming_Data", root));
        data.cameraController = cameraMain;
        data.weatherController = weather;
        data.timeController = timeKeys;
        data.uiController = ui;
        data.sunController = sun;

        // Last, so its Update (which hands on the server's messages) runs after the other scripts' first
        // Update, as a script execution order would put it: a camera message then finds a current take.
        GameObject server = Make("Server", root);
        client = Add<AsyncClient>(server);
        Add<WeatherManager>(server).debugData = true;
        Add<TimeManager>(server).debugData = true;
        Add<TimetableManager>(server).debugData = true;
        Add<CameraManager>(server).debugData = true;
        Add<CumulocityManager>(server).debugData = true;
        root.SetActive(true);
    }

    /// <summary>A classroom sign over the room's door: its name, big and small, and three lesson lines in both languages.</summary>
    static GameObject ClassSign(string room, float x, GameObject parent)
    {
        GameObject sign = Make("Class_info " + room, parent);
        sign.transform.position = new Vector3(x, 3, 2);
        Rect(sign, 4, 2);
        var c = Add<Class_info>(sign);
        Text big = UIText("Name (big)", sign), small = UIText("Name", sign);
        c.smallClassInfoTexts = Enumerable.Range(1, 3).Select(n => Add<Language_Element>(Make("Lesson " + n, sign))).ToArray();
        c.bigText = new[] { big };
        c.smlText = c.smallClassInfoTexts.Select(l => l.GetComponent<Text>()).Prepend(small).ToArray();
        c.classNameTexts = new[] { big, small };
        c.connectedClassName = room;
        c.overrideClassNameText = ""; // a string Unity loads is never null
        return sign;
    }

    static UI_System BuildUI()
    {
        GameObject canvas = Make("Canvas", root);
        Rect(canvas, 1920, 1080);
        Add<Canvas>(canvas);
        var u = Add<UI_System>(Make("UI_System", root));
        GameObject simu = u.simuUIParent = Make("SimuUI", canvas);

        u.entryMaskReference = Rect(Make("Entries", simu), 400, 300);
        GameObject entry = Prefab("Entry");
        Rect(entry, 400, 60);
        Add<Image>(entry);
        UIText("Time", entry);
        Add<Language_Element>(Make("Name", entry));
        UIText("Room", entry);
        u.entryPrefab = entry;
        u.noClassesGameObject = Make("NoClasses", simu);
        u.entryColors = new[] { new Color(0.1f, 0.1f, 0.1f, 1), new Color(0.2f, 0.2f, 0.2f, 1) };
        u.onGoingColor = new Color(0.8f, 0.3f, 0.3f, 0);
        u.seminarColor = new Color(0.3f, 0.6f, 0.3f, 0);
        u.lectureColor = new Color(0.3f, 0.3f, 0.8f, 0);
        u.practicColor = new Color(0.6f, 0.6f, 0.3f, 0);

        u.temperatureReference = UIText("Temperature", simu);
        u.weatherImageReferance = Add<Image>(Make("WeatherIcon", simu));
        u.clockWeekReference = UIText("Week", simu);
        u.clockDayReference = Add<Language_Element>(Make("Day", simu)).GetComponent<Text>();
        u.clockDateReference = UIText("Date", simu);
        u.clockTimeReference = UIText("Clock", simu);

        u.helpWindow = Make("HelpWindow", canvas, false);
        u.helpWindowStartupPromt = Make("HelpPrompt", canvas, false);

        u.graphPoint = Prefab("GraphPoint");
        u.graphLine = Prefab("GraphLine");
        Rect(u.graphLine, 10, 2);
        u.graphText = Prefab("GraphText");
        Add<Text>(u.graphText);
        u.graphBoxReference = Rect(Make("Graph", simu), 300, 150);
        u.graphMaxValueReference = UIText("GraphMax", simu);
        u.graphMiddleValueReference = UIText("GraphMiddle", simu);
        u.graphDataPoints = 5;
        return u;
    }
}
