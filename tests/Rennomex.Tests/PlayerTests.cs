using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>The scene as the Player builds it, fed with the Admin's messages: connection (V1), launching the Admin (V2), timetable (V5), camera (V6), rooms (V7), languages (V10), UI (V12), debug keys (V13).</summary>
[Collection("Engine")]
public class PlayerTests : IDisposable
{
    /// <summary>The Player's scene, its client pointed (config.cfg, read from the current directory) at the port; one frame run.</summary>
    static void Player(int adminPort = 9)
    {
        EngineLoop.Reset();
        // Statics outlive the scene here, unlike in a new player process: drop what earlier clients queued.
        AsyncClient.ExecuteOnMainThread.Clear();
        // The socket callbacks run on the thread pool, which the test itself holds a thread of while it runs frames.
        ThreadPool.SetMinThreads(8, 8);
        Dude_Main.isNavNetworkComplete = false;
        // The weather icon download stays on this machine, on a closed port.
        Environment.SetEnvironmentVariable("UNITY_URL_MAP", "http://openweathermap.org=http://127.0.0.1:9");
        File.WriteAllText("config.cfg", $"[Connection]\nIPAddress = 127.0.0.1\nPort = {adminPort}\n");
        Scene.BuildCore();
        Scene.BuildCrowd();
        Scene.BuildEffects();
        EngineLoop.Step(0.02f);
    }

    /// <summary>Runs frames until the condition holds (true) or the seconds have passed (false).</summary>
    internal static bool Frames(Func<bool> until, float deltaTime = 0.02f, double seconds = 10)
    {
        var clock = Stopwatch.StartNew();
        while (!until())
        {
            if (clock.Elapsed.TotalSeconds > seconds) return false;
            EngineLoop.Step(deltaTime);
            Thread.Sleep(1);
        }
        return true;
    }

    /// <summary>Starts the Player against a listener in the Admin's place and runs frames until it connects.</summary>
    static (TcpListener admin, Task<Socket> accept) PlayerAgainstAdmin()
    {
        var admin = new TcpListener(IPAddress.Loopback, 0);
        admin.Start();
        Player(((IPEndPoint)admin.LocalEndpoint).Port);
        var accept = admin.AcceptSocketAsync();
        Assert.True(Frames(() => accept.IsCompleted));
        return (admin, accept);
    }

    static string Message(string type, string state) => $"{{\"type\":\"{type}\",\"manual\":true,\"state\":{state}}}";

    /// <summary>A message as AsyncClient receives it, handed on in the next frame.</summary>
    static void Receive(string type, string state)
    {
        Scene.client.ProcessContent(Message(type, state));
        EngineLoop.Step(0.02f);
    }

    /// <summary>A key typed on the console: down in one frame, up in the next.</summary>
    static void Press(KeyCode key, bool shift = false)
    {
        EngineLoop.PressKey(key, shift);
        EngineLoop.Step(0.02f);
        EngineLoop.Step(0.02f);
    }

    static Dude_Classroom_Manager.IdealClassroom Room(string name) => Incoming_Data.instance.classController.classrooms.Find(r => r.name == name);

    public void Dispose() => EngineLoop.Quit();

    [Fact]
    public async Task AdminStateFromATcpPeerReachesEveryObserver()
    {
        var (admin, accept) = PlayerAgainstAdmin();
        string state = Message("state", "[" + string.Join(",",
            Message("weather", "{\"temp\":\"21.5\",\"id\":\"501\",\"icon\":\"10d\",\"clouds\":\"40\"}"),
            Message("building", "[{\"name\":\"1004\",\"size\":35,\"humanCount\":12}]"),
            Message("camera", "{\"id\":1,\"position\":0.5}"),
            Message("time", "{\"timeScale\":2,\"time\":\"10*00*00\"}"),
            Message("timetable", "{\"Monday\":{\"Rooms\":[{\"Id\":\"1005\",\"Subject\":[{\"Start\":\"11:00 UTC+2\",\"Name\":\"Andmebaasid\",\"Name_Eng\":\"Databases\"}]}]}}")) + "]");
        // Two messages in one write: each is handed on by itself.
        Socket peer = await accept;
        peer.Send(Encoding.UTF8.GetBytes(state + "<EOF>" + Message("building", "[{\"name\":\"1005\",\"size\":35,\"humanCount\":7}]") + "<EOF>"));

        Incoming_Data data = Incoming_Data.instance;
        Assert.True(Frames(() => data.timeScale == 2));
        Assert.Equal(Incoming_Data.WeatherEnum.Rain, data.weatherEvent);
        Assert.Equal(21.5f, data.temperature);
        Assert.Equal(12, Room("1004").peopleAmount);
        Assert.Equal(7, Room("1005").peopleAmount);
        Assert.Equal("FirstFloor", Scene.cameraMain.currentTake);
        Assert.Equal(2, Time.timeScale);
        Assert.Equal("Databases", Room("1005").classroom.entries.Single().name_eng);
        // A character split between two reads ("õ" is two bytes) arrives whole.
        byte[] timetable = Encoding.UTF8.GetBytes(Message("timetable", "{\"Monday\":{\"Rooms\":[{\"Id\":\"1005\",\"Subject\":[{\"Start\":\"11:00 UTC+2\",\"Name\":\"Kõrgem matemaatika\",\"Name_Eng\":\"Calculus\"}]}]}}") + "<EOF>");
        int split = Array.IndexOf(timetable, (byte)0xC3) + 1;
        peer.Send(timetable[..split]);
        Thread.Sleep(100);
        peer.Send(timetable[split..]);
        Assert.True(Frames(() => Room("1005").classroom.entries.Single().name_eng == "Calculus"));
        Assert.Equal("Kõrgem matemaatika", Room("1005").classroom.entries.Single().name_est);
        admin.Stop();
    }

    [Fact]
    public async Task ReconnectsFiveSecondsAfterTheAdminCloses()
    {
        var (admin, accept) = PlayerAgainstAdmin();
        (await accept).Close();
        // The client notices the close on a socket thread and queues the reconnect for the main thread.
        Assert.True(SpinWait.SpinUntil(() => AsyncClient.ExecuteOnMainThread.Count > 0, 5000));

        // Frames of one (real) second each: the client is back only after the 5 s wait.
        accept = admin.AcceptSocketAsync();
        int seconds = 0;
        Assert.True(Frames(() => { Thread.Sleep(20); seconds++; return accept.IsCompleted; }, 1f));
        Assert.InRange(seconds, 5, 9);
        admin.Stop();
    }

    [Fact]
    public void LaunchesTheAdminToolOnceWhenItCannotConnect()
    {
        string dataPath = Directory.CreateTempSubdirectory().FullName, starts = Path.Combine(dataPath, "starts");
        string tool = Directory.CreateDirectory(Path.Combine(dataPath, "Server_&_Admin_tool", "App~")).FullName;
        File.WriteAllText(Path.Combine(tool, "Admin.exe"), $"#!/bin/sh\necho started >> '{starts}'\n");
        File.SetUnixFileMode(Path.Combine(tool, "Admin.exe"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("UNITY_DATA_PATH", dataPath);
        Launch_Server.serverLaunched = false;
        try
        {
            Player();
            Scene.client.launchServerIfCantConnect = true;
            // Frames of one (real) second: the first retry, 5 s after the failed connect, starts the tool; a later one does not.
            Assert.True(Frames(() => { Thread.Sleep(20); return File.Exists(starts); }, 1f));
            int frames = 0;
            Frames(() => { Thread.Sleep(20); return ++frames > 12; }, 1f);
            Assert.Equal(new[] { "started" }, File.ReadAllLines(starts));
        }
        finally
        {
            Environment.SetEnvironmentVariable("UNITY_DATA_PATH", null);
            Directory.Delete(dataPath, true);
        }
    }

    [Fact]
    public void HelpWindowUiToggleHelpPromptAndGraph()
    {
        Player();
        UI_System ui = Scene.ui;
        // The prompt appears once the nav network is complete, and goes 15 s later.
        Assert.True(Frames(() =>
        {
            Assert.True(Dude_Main.isNavNetworkComplete || !ui.helpWindowStartupPromt.active);
            return ui.helpWindowStartupPromt.active;
        }));
        EngineLoop.Step(ui.helpWindowPromptStartupTime);
        EngineLoop.Step(0.02f);
        Assert.True(ui.helpWindowStartupPromt == null);

        Press(KeyCode.H);
        Assert.True(ui.helpWindow.active);
        Press(KeyCode.H);
        Assert.False(ui.helpWindow.active);
        Press(KeyCode.P);
        Assert.False(ui.simuUIParent.active);
        Press(KeyCode.P);
        Assert.True(ui.simuUIParent.active);

        // The value labels give the highest sample and half of it; the 300-wide box fits 10 points 30 apart, each with its time below.
        int max = ui.graphData.Max(p => p.peeps);
        Assert.Equal((max.ToString(), (max / 2).ToString()), (ui.graphMaxValueReference.text, ui.graphMiddleValueReference.text));
        var times = ui.graphBoxReference.transform.Cast<Transform>().Select(t => t.GetComponent<Text>()).Where(t => t != null).Select(t => t.text);
        Assert.Equal(Enumerable.Repeat($"{ui.graphData[0].time:HH:mm}", 10), times);

        // The clock's week is that of the simulated date, a week behind here (two frames: the clock may run before the time).
        Incoming_Data.instance.timeDifferenceBetweenRealTimeAndSimuTime = TimeSpan.FromDays(7);
        EngineLoop.Step(0.02f);
        EngineLoop.Step(0.02f);
        int week = System.Globalization.CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(Incoming_Data.instance.time, System.Globalization.CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
        Assert.Equal(week.ToString(), ui.clockWeekReference.text);
    }

    [Fact]
    public void DebugKeysChangeTimeScaleAndToggleBlueprintsCameraAndEffects()
    {
        Player();
        float multiply = Scene.timeKeys.timeScaleMultiply;
        Press(KeyCode.X);
        Assert.Equal(multiply, Time.timeScale, 5);
        Press(KeyCode.X);
        Assert.Equal(multiply * multiply, Time.timeScale, 5);
        Press(KeyCode.Z);
        Assert.Equal(multiply, Time.timeScale, 5);
        Press(KeyCode.R);
        Assert.Equal(1, Time.timeScale);

        Press(KeyCode.B);
        Assert.True(Scene.timeKeys.blueprints.active);

        // Shift+C flies the camera (W forward) until shift+C again; shift+U/I/O hop to their takes.
        Transform camera = Camera.main.transform;
        Press(KeyCode.C, true);
        Vector3 before = camera.position;
        Press(KeyCode.W);
        Assert.Equal(90, Camera.main.fieldOfView);
        Assert.True(Vector3.Dot(camera.position - before, camera.forward) > 0);
        Press(KeyCode.C, true);
        foreach (Camera_Main.CameraTake take in Scene.cameraMain.cameraTakes)
        {
            Press(take.debugKeyCodeToHopToThisTake, true);
            Assert.Equal(take.name, Scene.cameraMain.currentTake);
        }

        bool[] Effects() => new[] { Scene.grass.isOn, Scene.weather.snowGroundGameObject.active, Scene.weather.snowFallGameObject.active, Scene.weather.cloudsGameObject.active };
        bool[] shown = Effects();
        foreach (KeyCode key in new[] { KeyCode.G, KeyCode.N, KeyCode.T, KeyCode.V }) Press(key);
        Assert.Equal(shown.Select(on => !on), Effects());
    }

    [Fact]
    public void TimetableReachesTheClassroomsAndTheUpcomingList()
    {
        Player();
        Receive("time", "{\"timeScale\":1,\"time\":\"10*00*00\"}");
        string Lesson(int hour, string name) => $"{{\"Start\":\"{DateTime.Today.AddHours(hour):HH':'mm 'UTC'z}\",\"Name\":\"{name}\",\"Name_Eng\":\"{name} (en)\"}}";
        Receive("timetable", "{\"Monday\":{\"Rooms\":[{\"Id\":\"1004\",\"Subject\":[" + Lesson(11, "Andmebaasid") + "," + Lesson(9, "Tarkvaratehnika") + "]}," +
            "{\"Id\":\"1005\",\"Subject\":[" + Lesson(8, "Programmeerimine") + "]}]}}");

        Assert.Equal(new[] { 9, 11 }, Room("1004").classroom.entries.Select(e => e.startTime.Hour));
        Assert.Equal(8, Room("1005").classroom.entries.Single().startTime.Hour);
        // The list keeps what started less than 75 minutes ago: 9:00 (going on) and 11:00, earliest first, one row each.
        Assert.Equal(new[] { "Tarkvaratehnika", "Andmebaasid" }, Scene.ui.entryData.Select(e => e.name_est));
        Assert.Equal(Scene.ui.onGoingColor, Scene.ui.entryData[0].color);
        Transform rows = Scene.ui.entryMaskReference.transform;
        Assert.Equal(new[] { "09:00", "11:00" }, Enumerable.Range(0, 2).Select(i => rows.GetChild(i).GetChild(0).GetComponent<Text>().text));
        Assert.False(Scene.ui.noClassesGameObject.active);

        // The 1004 sign (a ground sign, shown by the first-floor take) lists the lessons begun or starting within 90 minutes, earliest first;
        // its lines show the new lessons from the next language switch (to Estonian) on.
        Receive("camera", "{\"id\":1,\"position\":0}");
        Class_info sign = Scene.cameraMain.groundSigns[0].GetComponent<Class_info>();
        Assert.True(Frames(() => sign.smallClassInfoTexts[0].GetComponent<Text>().text == "09:00 Tarkvaratehnika", 0.5f));
        Assert.Equal(new[] { "1004", "11:00 Andmebaasid", "..... ................ ....." }, new[] { sign.classNameTexts[1].text }.Concat(sign.smallClassInfoTexts.Skip(1).Select(l => l.GetComponent<Text>().text)));
    }

    [Fact]
    public void CameraTakeFromTheAdminHoldsUntilReleased()
    {
        Player();
        Receive("camera", "{\"id\":2,\"position\":0.5}");
        Camera_Main.CameraTake take = Scene.cameraMain.cameraTakes[2];
        Assert.Same(take, Scene.cameraMain.current);
        Assert.Equal(take.cameraAnimationClip, Scene.cameraMain.cameraAnimation.clip);
        Assert.Equal(take.secondFloorActive, Scene.cameraMain.secondFloor.active);
        EngineLoop.Step(100);
        Assert.Same(take, Scene.cameraMain.current);

        // Id -1 lets the take run out; then another one is chosen.
        Receive("camera", "{\"id\":-1,\"position\":0}");
        EngineLoop.Step(100);
        Assert.NotSame(take, Scene.cameraMain.current);
    }

    [Fact]
    public void RoomCountsFromTheAdminSetTheClassroomsWantedPeople()
    {
        Player();
        Assert.True(Frames(() => Dude_Main.isNavNetworkComplete));
        Receive("building", "[{\"name\":\"1004\",\"size\":35,\"humanCount\":5},{\"name\":\"1005\",\"size\":35,\"humanCount\":40},{\"name\":\"2003\",\"size\":25,\"humanCount\":9}]");
        Assert.Equal(5, Room("1004").peopleAmount);
        Assert.Equal(40, Room("1005").peopleAmount);
        // 1005 has 6 seats, so no more than 6 are asked for; 2003 is not in the scene.
        Assert.Equal(6, Room("1005").classroom.capacity);
        Assert.Null(Room("2003"));
    }

    [Fact]
    public void UiTextsSwitchLanguageEveryThirtySecondsWithAFade()
    {
        Player();
        var day = Scene.ui.clockDayReference.GetComponent<Language_Element>();
        string Shown() => day.options.Find(o => o.language == Language_Switch.instance.current).text;
        // The first frame switched to English; the text swaps once it has faded out.
        Assert.Equal(Language_Switch.LanguageEnum.English, Language_Switch.instance.current);
        Assert.True(Frames(() => Scene.ui.clockDayReference.text == Shown(), 0.1f));
        EngineLoop.Step(28);
        Assert.Equal(Language_Switch.LanguageEnum.English, Language_Switch.instance.current);
        int frames = 0;
        Assert.True(Frames(() => ++frames > 30 || Language_Switch.instance.current == Language_Switch.LanguageEnum.Eesti, 0.1f));
        Assert.InRange(frames, 10, 30);
        Assert.NotEqual(Shown(), Scene.ui.clockDayReference.text);
        Assert.True(Frames(() => Scene.ui.clockDayReference.text == Shown(), 0.1f));
    }
}
