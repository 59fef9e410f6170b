/*
 * Runs the effect components and the study information listener through the engine loop, then
 * checks what they log and leave in the scene. Frames is the shared driver: it captures console
 * output, steps 0.02 s frames until a condition on that log holds or ten seconds pass, and fails
 * if anything logged an exception. BuildEffects and FetchStudyInfo reset the scene and set it up
 * before frames run. The listener is pointed at a local server through the UNITY_URL_MAP
 * environment variable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>V14 to V17: the study information listener, grass, snow and rain, and the demos.</summary>
[Collection("Engine")]
public class EffectsTests
{
    /// <summary>Runs frames until stop says so (at most 10 s); returns the log, which must hold no exception.</summary>
    static string Frames(Func<string, bool> stop)
    {
        var log = new StringWriter();
        TextWriter output = Console.Out, error = Console.Error;
        // The buffer is synchronized so that writes from other threads during the frames cannot
        // corrupt it. Errors go to the same buffer, so the exception check below also covers them.
        Console.SetOut(TextWriter.Synchronized(log));
        Console.SetError(Console.Out);
        try
        {
            var clock = Stopwatch.StartNew();
            // The condition is checked before each frame, so one that already holds runs no
            // frames. Hitting the time cap is not a failure in itself; the caller's assertions
            // decide.
            while (!stop(log.ToString()) && clock.Elapsed.TotalSeconds < 10)
            {
                EngineLoop.Step(0.02f);
                Thread.Sleep(1);
            }
        }
        finally
        {
            // Restoring in finally means a throwing frame cannot leave the console redirected for
            // later tests.
            Console.SetOut(output);
            Console.SetError(error);
        }
        Assert.DoesNotContain("Exception", log.ToString());
        return log.ToString();
    }

    /// <summary>
    /// With count 3 the checks see 3, 2, 1 and then 0, so three frames run before the stop.
    /// </summary>
    static string Frames(int count) => Frames(_ => count-- == 0);

    static T Add<T>(GameObject gameObject) where T : Component => (T)gameObject.AddComponent(typeof(T));

    static GameObject Prefab()
    {
        var prefab = new GameObject();
        EngineLoop.MakePrefab(prefab);
        // The marker component lets tests count spawned copies by type.
        Add<Classroom_Tool_Addon>(prefab);
        return prefab;
    }

    /// <summary>The Player's effects with what they need of the core: a camera and Weather_Main with its snow objects.</summary>
    static void BuildEffects()
    {
        EngineLoop.Reset();
        Add<Camera>(new GameObject());
        Scene.weather = Add<Weather_Main>(new GameObject());
        Scene.weather.snowGroundGameObject = new GameObject();
        Scene.weather.snowFallGameObject = new GameObject();
        Scene.BuildEffects();
    }

    static (OIS2Listener, string) FetchStudyInfo(string studyInfoAddress)
    {
        EngineLoop.Reset();
        // The entry maps a host name to the local address under test.
        Environment.SetEnvironmentVariable("UNITY_URL_MAP", "https://study-info.example=" + studyInfoAddress);
        var listener = Add<OIS2Listener>(new GameObject());
        listener.up = true;
        // Frames stop at either the completion line or the failure line.
        return (listener, Frames(log => log.Contains("SERVER.ÕIS: Completed") || log.Contains("Couldnt get")));
    }

    [Fact]
    public async Task StudyInfoListenerGetsTheYearThenPagesTheSpringTimetables()
    {
        // Port 0 lets the system choose a free port; the bound address is read back from Urls.
        await using var services = Services.ServicesApp.Build(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=None" });
        await services.StartAsync();

        var (listener, log) = FetchStudyInfo(services.Urls.First());

        string year = listener.academicYear.academic_year.code;
        Assert.Contains("SERVER.ÕIS: Completed downloading data", log);
        // Only the spring term's timetables are fetched, across at least two pages.
        Assert.Contains($"tt-{year}-spring-1", log);
        Assert.Contains($"tt-{year}-spring-2", log);
        Assert.DoesNotContain($"tt-{year}-autumn-1", log);
    }

    [Fact]
    public void StudyInfoListenerStopsWhenTheServerCannotBeReached()
    {
        // Nothing is expected to listen on port 1, so the first request fails.
        var (listener, log) = FetchStudyInfo("http://127.0.0.1:1");

        Assert.Contains("Couldnt get academic year info", log);
        Assert.Null(listener.academicYear?.academic_year);
    }

    [Fact]
    public async Task StudyInfoListenerTakesHttpErrorsAsFailures()
    {
        await using var server = WebApplication.Create(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=None" });
        server.MapGet("/up/api/academic/year", () => Results.Text("{\"academic_year\":{\"code\":\"2026\"}}", "application/json"));
        server.MapPost("/up/api/timetable", () => Results.Text("{\"error\":\"timetables are down\"}", "application/json", statusCode: 503));
        await server.StartAsync();

        // The year answers 404 at the root; under /up the year comes but every timetable page answers 503.
        Assert.Contains("Couldnt get academic year info: HTTP/1.1 404", FetchStudyInfo(server.Urls.First()).Item2);
        // Adding "/up" makes the year route match, so the failure moves to the timetable request.
        string log = FetchStudyInfo(server.Urls.First() + "/up").Item2;
        Assert.Contains("Error near getting courses: HTTP/1.1 503", log);
        // Only the status line is logged, not the error body.
        Assert.DoesNotContain("timetables are down", log);
    }

    [Fact]
    public void GrassIsBakedIntoCellsAndPooledOnlyWhereSeen()
    {
        BuildEffects();
        string log = Frames(3);
        // The logged cell count must equal the number of stored grass points.
        Assert.Contains("GRASS: Created " + Scene.grass.grassStorage.points.Count + " cells", log);
        // New main buffers get their cells baked again; switched off and on, the loader draws again.
        Scene.grass.update = true;
        Assert.Contains("GRASS: Created", Frames(1));
        Scene.grass.enabled = false;
        Scene.grass.enabled = true;
        Frames(1);

        Vector3[] blades = Scene.grassPooler.data.points.Take(4).ToArray();
        foreach (Vector3 blade in blades) Scene.grassPooler.UpdateGrassAtPosition(blade);
        Frames(1);
        // The four requested blades are loaded on the next frame at their exact positions. One
        // more frame without requests deactivates every pooled object again.
        Assert.Equal(4, Scene.grassPooler.loadedGrassCount);
        Assert.All(blades, blade => Assert.Contains(Scene.grassPooler.transform.Cast<Transform>(), t => t.gameObject.active && t.position == blade));
        Frames(1);
        Assert.DoesNotContain(Scene.grassPooler.transform.Cast<Transform>(), t => t.gameObject.active);

        var generator = Add<Generate_Grass>(new GameObject());
        generator.createPointsShader = new ComputeShader();
        generator.gameObjectWithMesh = new GameObject();
        Add<MeshFilter>(generator.gameObjectWithMesh).sharedMesh = Scene.grass.grassMesh;
        generator.output = new GrassPositionScriptableObject();
        generator.GenerateGrass();
        // The assertion expects the grass mesh to give two triangles' worth of points.
        Assert.Equal(2 * generator.pointCountPerTriangle, generator.output.points.Count);
    }

    [Fact]
    public void SnowTakesStepsFromWorkersAndFallablesBakeTheirHeights()
    {
        BuildEffects();
        Frames(2);
        Task feet = Task.Run(() =>
        {
            // The worker adds 200000 snow steps while frames run on this thread, with x cycling
            // from -50 to 49.
            for (int i = 0; i < 200000; i++) Scene.snow.AddSnowUpdate(new Vector3(i % 100 - 50, 0, 0));
        });
        Frames(_ => feet.IsCompleted);
        // Wait rethrows any exception raised by the worker.
        feet.Wait();

        Scene.snow.SaveSplatmap();
        Assert.Equal(Scene.snow.snowTerrainTexture.width, Scene.snow.loadFromThisTexture.width);
        Assert.Equal(Scene.snowFall.textureResolution, Scene.snowFall.heightTexture.width);
        // Nothing has baked heights yet, so every red channel is still zero.
        Assert.All(Scene.snowFall.heightTexture.GetPixels(), p => Assert.Equal(0, p.r));

        Texture2D[] old = { Scene.snowFall.heightTexture, Scene.rainFall.heightTexture };
        // The chained assignment sets all three flags. After one frame the rain heights are all
        // white and both old textures have been destroyed.
        Scene.snowFall.genHeight = Scene.rainFall.test3 = Scene.rainFall.genHeight = true;
        Frames(1);
        Assert.All(Scene.rainFall.heightTexture.GetPixels(), p => Assert.Equal(Color.white, p));
        Assert.All(old, t => Assert.True(t == null));
    }

    [Fact]
    public void DemosPlaceObjectsInGridsAndAgentsApartInRects()
    {
        EngineLoop.Reset();
        var demo = Add<Demo>(new GameObject());
        demo.sideCount = 3;
        demo.objectA = Prefab();
        demo.update = true;
        Frames(1);
        // With sideCount 3, a 3×3 grid gives 9 copies; manual GPU instancing then removes them
        // all.
        Assert.Equal(9, UnityEngine.Object.FindObjectsOfType(typeof(Classroom_Tool_Addon)).Length);
        demo.mode = Demo.Mode.Manual_GPU_Instancing;
        demo.materialC = new Material((Shader)null);
        demo.update = true;
        Frames(2);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType(typeof(Classroom_Tool_Addon)));

        var rect = new GameObject().transform;
        rect.position = new Vector3(100, 0, 0);
        rect.localScale = new Vector3(20, 1, 20);
        var divider = Add<Divide_Agents_For_Demo>(new GameObject());
        divider.rects = new[] { rect };
        divider.agentPrefab = Prefab();
        divider.countText = Add<Text>(new GameObject());
        divider.agentCount = 50;
        EngineLoop.PressKey(KeyCode.UpArrow);
        Frames(2);

        // Pressing UpArrow raises the displayed count from 50 to 150.
        Assert.StartsWith("150\n", divider.countText.text);
        Vector3[] agents = divider.transform.Cast<Transform>().Select(t => t.position).ToArray();
        Assert.Equal(divider.loadedAgents, agents.Length);
        // The rect is centred at x 100 and scaled to 20, so every agent lies within 10 of its
        // centre on both axes.
        Assert.All(agents, p => Assert.True(Mathf.Abs(p.x - 100) <= 10 && Mathf.Abs(p.z) <= 10));
        // Each agent finds only itself within range, so no two agents are closer than range.
        Assert.All(agents, p => Assert.Single(agents, q => (q - p).sqrMagnitude < divider.range * divider.range));
    }
}
