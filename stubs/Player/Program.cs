// Stands in for the Unity player: loads the scene (Scene*.cs) and runs the player loop until
// Ctrl+C or SIGTERM. "--launch-server" sets AsyncClient's launchServerIfCantConnect, "--ois-up" the
// study information listener's up flag; "--demo [mode]" loads the demo scene (DemoScene.cs) instead.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;

/// <summary>
/// Builds the scene in the order each part needs (the demo scene alone, or core, crowd and
/// effects), then runs the player loop. The signal handlers clear the shared running flag that the
/// loop's callback returns. About once a second the callback logs a one-line status, but only when
/// it has changed.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        int demo = Array.IndexOf(args, "--demo");
        if (demo >= 0)
        {
            Scene.BuildDemo(demo + 1 < args.Length && !args[demo + 1].StartsWith("--") ? Enum.Parse<Demo.Mode>(args[demo + 1]) : Demo.Mode.Standard);
        }
        else
        {
            Scene.BuildCore();
            Scene.BuildCrowd();
            Scene.BuildEffects();
            Scene.client.launchServerIfCantConnect = args.Contains("--launch-server");
        }

        bool running = true;
        // Setting Cancel to true stops .NET's default termination, so the loop ends on its next
        // callback and EngineLoop.Quit still runs.
        using var stopInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; running = false; });
        using var stopTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; running = false; });

        Debug.Log(demo >= 0 ? "DEMO: scene loaded; keys: Up/Down agent count, Right/Left range, Space place again"
            : "PLAYER: scene loaded; keys: H help, P UI, F/L fast/slow time, R time reset, B blueprints, C (shift) free camera, U/I/O (shift) takes");
        var clock = System.Diagnostics.Stopwatch.StartNew();
        string last = "";
        EngineLoop.Run(() =>
        {
            if (clock.ElapsedMilliseconds > 1000)
            {
                clock.Restart();
                string status = demo >= 0 ? Scene.DemoStatus() : Status();
                if (status != last) Debug.Log(last = status);
            }
            return running;
        }, 1 / 30f);
        EngineLoop.Quit();
    }

    /// <summary>The values the server's messages and the keys end up in, on one line.</summary>
    static string Status()
    {
        Incoming_Data d = Incoming_Data.instance;
        var rooms = d.classController.classrooms;
        string OnOff(bool on) => on ? "on" : "off";
        Vector3 c = Camera.main.transform.position;
        return $"PLAYER: weather {d.weatherEvent} {d.temperature} °C clouds {d.cloudiness} shown \"{Scene.ui.temperatureReference.text}\"" +
            $" | time {d.time:ddd yyyy-MM-dd HH:mm} scale {d.timeScale} (Time.timeScale {Time.timeScale})" +
            $" | take {Scene.cameraMain.currentTake} range {d.currentCameraRange}" +
            " | lessons " + string.Join("; ", rooms.Where(r => r.classroom?.entries?.Length > 0).Select(r => r.name + " at " + string.Join(" ", r.classroom.entries.Select(e => $"{e.startTime:HH:mm}")))) +
            $" ({Scene.ui.entryData.Count} listed)" +
            " | people " + string.Join(" ", rooms.Where(r => r.peopleAmount != 0).Select(r => r.name + "=" + r.peopleAmount)) +
            $" | help {OnOff(Scene.ui.helpWindow.active)} UI {OnOff(Scene.ui.simuUIParent.active)} blueprints {OnOff(Scene.timeKeys.blueprints.active)}" +
            $" grass {OnOff(Scene.grass.isOn)} snow ground {OnOff(Scene.weather.snowGroundGameObject.active)} snow fall {OnOff(Scene.weather.snowFallGameObject.active)} clouds {OnOff(Scene.weather.cloudsGameObject.active)}" +
            $" camera {c.x:F0},{c.y:F0},{c.z:F0} fov {Camera.main.fieldOfView}" +
            " | " + Scene.CrowdStatus();
    }
}
