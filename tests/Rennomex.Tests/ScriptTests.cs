using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rennomex;
using UnityEngine;
using Xunit;

[CollectionDefinition("Engine")]
public class EngineCollection
{
}

/// <summary>The scripts' logic that runs without the Admin: sun (V4), weather event (V3), paths and seats (V8), task strings.</summary>
[Collection("Engine")]
public class ScriptTests
{
    internal static T Add<T>(Action<T> inspector = null) where T : Component
    {
        var gameObject = new GameObject();
        gameObject.SetActive(false);
        var script = (T)gameObject.AddComponent(typeof(T));
        inspector?.Invoke(script);
        gameObject.SetActive(true);
        return script;
    }

    [Fact]
    public void SunFollowsTimeOfDay()
    {
        EngineLoop.Reset();
        var sun = Add<Sun_System>();
        // The building is at 26.72 E, so local solar time runs 1 h 47 min ahead of UTC; midsummer.
        Vector3 SunAt(int utcHour)
        {
            sun.SetTime(new DateTime(2021, 6, 21, utcHour, 0, 0, DateTimeKind.Utc));
            return -sun.transform.forward;
        }
        Vector3 morning = SunAt(6), evening = SunAt(15), midnight = SunAt(22);
        Assert.True(morning.y > 0.2f && morning.x > 0.5f, "morning " + morning);
        Assert.True(evening.y > 0.2f && evening.x < -0.5f, "evening " + evening);
        Assert.True(midnight.y < -0.05f, "midnight " + midnight);
    }

    [Fact]
    public void WeatherEventFollowsConditionGroup()
    {
        EngineLoop.Reset();
        // Notify starts the icon download at once: keep it on this machine, on a closed port.
        string urlMap = Environment.GetEnvironmentVariable("UNITY_URL_MAP");
        Environment.SetEnvironmentVariable("UNITY_URL_MAP", "http://openweathermap.org=http://127.0.0.1:9");
        try
        {
            var client = Add<AsyncClient>();
            Add<Incoming_Data>(d => d.weatherController = Add<Weather_Main>());
            new WeatherObserver(Add<WeatherManager>());
            var events = new Dictionary<string, Incoming_Data.WeatherEnum>
            {
                ["211"] = Incoming_Data.WeatherEnum.Thunderstorn, ["301"] = Incoming_Data.WeatherEnum.Drizzle,
                ["501"] = Incoming_Data.WeatherEnum.Rain, ["600"] = Incoming_Data.WeatherEnum.Snow,
                ["741"] = Incoming_Data.WeatherEnum.Dunno, ["800"] = Incoming_Data.WeatherEnum.Clear,
                ["900"] = Incoming_Data.WeatherEnum.Dunno,
            };
            foreach (var (id, weatherEvent) in events)
            {
                client.Subject.Notify("weather", "{\"temp\":\"-3.5\",\"id\":\"" + id + "\",\"icon\":\"13d\",\"clouds\":\"75\"}");
                Assert.Equal(weatherEvent, Incoming_Data.instance.weatherEvent);
            }
            Assert.Equal(-3.5f, Incoming_Data.instance.temperature);
            Assert.Equal(75f, Incoming_Data.instance.cloudiness);
        }
        finally
        {
            Environment.SetEnvironmentVariable("UNITY_URL_MAP", urlMap);
        }
    }

    [Fact]
    public void PathsAssignSeatsToTheirClass()
    {
        EngineLoop.Reset();
        Dude_Main.isNavNetworkComplete = false;
        Add<Incoming_Data>(d => d.sunController = Add<Sun_System>());
        Scene.BuildCrowd();
        for (int frame = 0; frame < 100 && !Dude_Main.isNavNetworkComplete; frame++) EngineLoop.Step(0.02f);
        EngineLoop.Quit();
        Assert.True(Dude_Main.isNavNetworkComplete);

        Dude_Main main = Dude_Main.instance;
        // In the asset, seats 11..18 are in 1004 (task 0), 23..28 in 1005 (task 1), 30..32 in Office_W (task 2).
        var rooms = new[] { Enumerable.Range(11, 8), Enumerable.Range(23, 6), Enumerable.Range(30, 3) };
        for (int task = 0; task < rooms.Length; task++)
        {
            var classTask = (Dude_Task.ClassTask)main.tasks[task];
            Assert.Equal(rooms[task], classTask.seats.Select(s => s.node.id).OrderBy(id => id));
            Dude_Main.PathfindingNode classNode = main.nodes.Find(n => n.task == task);
            foreach (Dude_Task.ClassTask.Seat seat in classTask.seats)
            {
                Assert.Equal(task, main.GetClassTaskFromSeatIndex(seat.node.task));
                // The seat's own route leads from the class node to the seat.
                Dude_Main.PathfindingNode node = classNode;
                for (int step = 0; step < 10 && node != seat.node; step++) node = node.GetNextNode(seat.node.task);
                Assert.Same(seat.node, node);
            }
        }
        // The spawn node's route to 1004 goes along the corridor.
        Assert.Equal(2, main.nodes[0].GetNextNode(0).id);
    }

    [Fact]
    public void TaskAnimationValuesFollowTheSlashWhateverTheCulture()
    {
        EngineLoop.Reset();
        var atlas = Add<Animation_Atlas>(a => a.data = Scene.LoadAsset<Animation_Data>("Animation_Data.json"));
        CultureInfo culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("et-EE"); // a comma is the decimal separator
        try
        {
            var pool = atlas.GetTaskAnimationsFromString(new List<string> { "sit_top/2.5", "sit_bot" });
            Assert.Equal(new[] { ("sit_top", 2.5f), ("sit_bot", 1f) }, pool.Select(r => (r.anim.name, r.value)));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void TaskStringsRoundTrip()
    {
        EngineLoop.Reset();
        // The asset holds one string or more of every task kind (Class, Animation, Line, Circle, Spawn, Leave).
        List<string> strings = Scene.LoadAsset<Pathfinding_data_scriptable_object>("Pathfinding_data.json")
            .nastyWorkaroundToSerializingAbsractClassCalledTask;
        List<Dude_Task.Task> tasks = Dude_AbstractClassWorkaround.ConvertStringToTask(strings);
        Assert.Equal(new[] { "Class", "Class", "Class", "Animation", "Line", "Circle", "Spawn", "Leave" }, tasks.Select(t => t.GetType()));
        Assert.Equal(strings, Dude_AbstractClassWorkaround.ConvertTasksToString(tasks));
        var animation = (Dude_Task.AnimationTask)tasks[3];
        Assert.Equal(new Vector3(-9, 0, 10), animation.animations[1].pos);
        Assert.Equal(new[] { "board", "teach" }, animation.animations[1].next);
    }
}
