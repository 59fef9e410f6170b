using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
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

    /// <summary>The crowd scene with its nav network, before its first frame.</summary>
    static void BuildCrowdScene()
    {
        EngineLoop.Reset();
        Dude_Main.isNavNetworkComplete = false;
        Add<Incoming_Data>(d => d.sunController = Add<Sun_System>());
        Scene.BuildCrowd();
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
        // Between equinox and solstice: noon altitude 90 - 58.38 + declination 16.66 (6 May 2021, 10:10 UTC is solar noon there).
        SunPosition.CalculateSunPosition(new DateTime(2021, 5, 6, 10, 10, 0, DateTimeKind.Utc), 58.38, 26.72, out _, out double noon);
        Assert.InRange(noon * 180 / Math.PI, 48.1, 48.45);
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
        BuildCrowdScene();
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
    public void CrowdPathsGroupsLanesAndFrameTime()
    {
        BuildCrowdScene();
        Dude_Main main = Dude_Main.instance;
        // A second node for 1004 (task 0): 19, a dead end beside the room.
        main.nodes[19].task = 0;
        try
        {
            for (int frame = 0; frame < 100 && !Dude_Main.isNavNetworkComplete; frame++) EngineLoop.Step(0.02f);
            Assert.True(Dude_Main.isNavNetworkComplete);
            // The spawn node still has its route to 1004, along the corridor.
            Assert.Equal(2, main.nodes[0].GetNextNode(0).id);
            // A frame after a 1.5 s stall steps 15 (tenths of a second).
            main.lastDudeUpdate = DateTime.Now.AddSeconds(-1.5);
            EngineLoop.Step(0.02f);
            Assert.InRange(main.deltaTime, 15f, 16f);

            // Followers of a leader facing +x stand at 80 and 180 degrees from its forward (start 80, end 280).
            Dude_Groups.instance.groupAngleRandom = Dude_Groups.instance.groupDistanceFromControllerRandom = 0;
            var leader = new Dude_Dude(main.nodes[5]) { rot = 90 };
            var followers = new List<Dude_Dude> { new Dude_Dude(main.nodes[5]), new Dude_Dude(main.nodes[5]) };
            new Dude_Groups.Group(leader, followers);
            Assert.Equal(new[] { 80f, 180f }, followers.Select(f =>
                MathF.Round(Mathf.Repeat(Vector3.SignedAngle(leader.forward, f.group.GetWorldPosition() - leader.pos, Vector3.up), 360))));

            // Walking +z with the node's right (+x) on its own right, a dude on lane 0.5 heads to the +x side.
            var from = new Dude_Main.PathfindingNode(new Vector3(5, 0, 0), null, 98);
            var walker = new Dude_Dude(new Dude_Main.PathfindingNode(new Vector3(5, 0, 10), null, 99))
                { previousNode = from, pos = new Vector3(5, 0, 2), rot = 0, pathWay = 0.5f, currentTask = 0, updateDeltaTime = 1 };
            new Dude_Dude.MoveToTargetState().Run(walker);
            Assert.True(walker.pos.x > 5, walker.pos.ToString());

            // With no class tasks left, a resync ends with an empty list.
            main.tasks.RemoveAll(t => t.GetType() == "Class");
            Scene.classroomManager.SyncClassrooms();
            Assert.Empty(Scene.classroomManager.classrooms);
        }
        finally
        {
            EngineLoop.Quit();
        }
    }

    sealed class TopRoll : System.Random
    {
        public override double NextDouble() => 1 - 1e-12;
    }

    [Fact]
    public void WeightedRandomSkipsNegativeWeightsAndCoversTheTopRoll()
    {
        EngineLoop.Reset();
        var gameObject = new GameObject();
        gameObject.SetActive(false);
        Dude_Main.instance = (Dude_Main)gameObject.AddComponent(typeof(Dude_Main));
        Dude_Main.instance.threader = new Threading_System(0);
        typeof(Threading_System).GetField("threadRandom", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Dude_Main.instance.threader, new TopRoll());
        Assert.Equal(0, HelpfulMethods.GetWeightedRandom(new List<int> { 5 }, x => -1));
        // 2^24 + 1 + 1 is 2^24 summed in float but 2^24 + 2 summed in double.
        var list = new List<int> { 1, 2, 3 };
        Assert.Contains(HelpfulMethods.GetWeightedRandom(list, x => x == 1 ? 16777216f : 1f), list);
    }

    [Fact]
    public void FlowmapKeepsTheFloorsApart()
    {
        EngineLoop.Reset();
        // Size 100, resolution 100 (1-unit cells), centred on the origin; the second floor from height 10.
        var flowmap = Add<Dude_Flowmap>(f => f.nodeHeatTime = 2);
        flowmap.Set(new Vector3(3.5f, 10, 2.5f), 5);
        Assert.Equal(0, flowmap.Lookup(new Vector3(3.5f, 0, 2.5f), 5));
        Assert.Equal(1, flowmap.Lookup(new Vector3(3.5f, 10, 2.5f), 5));
        Assert.Equal(new Vector2(53, 52), flowmap.GetXY(new Vector3(3.5f, 10, 2.5f)));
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
    public void WorkersRunAChoreAddedAfterTheEarlierOnesDrained()
    {
        var threader = new Threading_System(2);
        int first = 0, second = 0;
        threader.AddChore(new Threading_System.Chore { canDoNext = () => first < 3, doNext = () => Interlocked.Increment(ref first) });
        threader.Run();
        threader.Run(); // waits for the workers of the first Run
        threader.AddChore(new Threading_System.Chore { canDoNext = () => second < 3, doNext = () => Interlocked.Increment(ref second) });
        threader.Run();
        threader.Run();
        threader.KillThreads();
        Assert.True(first >= 3 && second >= 3, first + " " + second);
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
