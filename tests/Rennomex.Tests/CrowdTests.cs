using System;
using System.Linq;
using Rennomex;
using UnityEngine;
using Xunit;
using static ScriptTests;

/// <summary>The crowd as the Player builds it: people and classrooms (V8), door and light (V9), loading screen (V11).</summary>
[Collection("Engine")]
public class CrowdTests : IDisposable
{
    /// <summary>The Player's crowd with what it needs of the rest: Incoming_Data, the snow every step is reported to, and the Admin's building messages through AsyncClient (not connected) to the CumulocityObserver.</summary>
    static AsyncClient Crowd()
    {
        EngineLoop.Reset();
        Dude_Main.isNavNetworkComplete = false;
        Add<Incoming_Data>(d => d.sunController = Add<Sun_System>());
        Add<Weather_Effect_Snow>(s => s.snowMaterial = new Material((Shader)null));
        AsyncClient client = Add<AsyncClient>(c => c.enabled = false);
        Add<CumulocityManager>();
        Scene.BuildCrowd();
        // People walk 0.5 units per tenth of a real second (at least 1 ms a frame); twenty times faster here.
        Time.timeScale = 20;
        EngineLoop.Step(0.02f); // Start: CumulocityManager attaches its observer
        return client;
    }

    static void Building(AsyncClient client, int people1004, int people1005) =>
        client.Subject.Notify("building", $"[{{\"name\":\"1004\",\"humanCount\":{people1004},\"size\":35}},{{\"name\":\"1005\",\"humanCount\":{people1005},\"size\":35}}]");

    /// <summary>Runs frames until the condition holds (true) or 8 s have passed (false).</summary>
    static bool Frames(Func<bool> until) => PlayerTests.Frames(until, 0.02f, 8);

    static Dude_Task.ClassTask Room(string name) => (Dude_Task.ClassTask)Dude_Main.instance.tasks.Find(t => t.name == name);

    public void Dispose() => EngineLoop.Quit();

    [Fact]
    public void PeopleFromTheSpawnTakeSeatsAsTheAdminCountsAsk()
    {
        AsyncClient client = Crowd();
        void SeatedAsAsked(int people1004, int people1005)
        {
            Building(client, people1004, people1005);
            Assert.True(Frames(() => Room("1004").actors.Count == people1004 && Room("1005").actors.Count == people1005), Scene.CrowdStatus());
            foreach (Dude_Task.ClassTask room in new[] { Room("1004"), Room("1005") })
            {
                // Each one sits on a seat of that classroom.
                Assert.All(room.actors, dude => Assert.True(dude.currentNode.isSeat && dude.pos == dude.currentNode.pos &&
                    Dude_Main.GetTask(Dude_Main.instance.GetClassTaskFromSeatIndex(dude.currentNode.task)) == room));
            }
        }
        SeatedAsAsked(2, 5);
        // The Admin turns the counts around: people leave 1005 and more come to 1004.
        SeatedAsAsked(6, 1);
    }

    [Fact]
    public void DoorOpensForPeopleAndTheLightFollows1004()
    {
        AsyncClient client = Crowd();
        Animator door = Scene.door.GetComponent<Animator>();
        Building(client, 8, 0);
        Assert.True(Frames(() => door.GetBool("IsOpen")), Scene.CrowdStatus());
        Assert.True(Frames(() => Scene.doorLight.debugValue), Scene.CrowdStatus());

        // Everyone leaves 1004 through the door: the last one out switches the light off, then the door shuts.
        Building(client, 0, 0);
        Assert.True(Frames(() => Room("1004").closedSlots == 0 && !Scene.doorLight.debugValue && !door.GetBool("IsOpen")), Scene.CrowdStatus());
    }

    [Fact]
    public void CullingWidensTheViewAndSpawnsOnlyOutOfViewWhenSoSet()
    {
        AsyncClient client = Crowd();
        Transform view = Dude_Renderer.instance.renderCamera.transform;
        // 20 units ahead the view reaches 11.5 up (20 tan 30°); the inspector's 1.1 widens that to 13.6.
        bool Seen(float up) => Dude_Renderer.instance.IsPointInCameraFrustrum(view.position + view.forward * 20 + view.up * up);
        Assert.True(Seen(10) && Seen(12) && !Seen(15));

        // The spawn is in view: nobody comes until the camera turns away from it.
        Dude_Main.instance.onlySpawnDudesWhereNotVisible = true;
        Building(client, 2, 0);
        Assert.True(Frames(() => Dude_Main.isNavNetworkComplete));
        for (int frame = 0; frame < 400; frame++) EngineLoop.Step(0.02f); // people come in about 100 frames
        Assert.Empty(Dude_Main.instance.dudes);
        view.LookAt(view.position - Vector3.forward);
        Assert.True(Frames(() => Room("1004").actors.Count == 2), Scene.CrowdStatus());
    }

    [Fact]
    public void LoadingScreenStaysUntilTheNavNetworkIsCompleteAndJTogglesIt()
    {
        Crowd();
        Loading_Screen screen = Scene.loadingScreen;
        bool Shown() => screen.iconRenderer.gameObject.active && screen.bgRenderer.gameObject.active && !screen.normalUI.GetBool("IsOn");
        Assert.True(Frames(() =>
        {
            Assert.True(Shown());
            return Dude_Main.isNavNetworkComplete;
        }));
        Assert.True(Frames(() => !Shown()));

        EngineLoop.PressKey(KeyCode.J);
        Assert.True(Frames(Shown));
        EngineLoop.PressKey(KeyCode.J);
        Assert.True(Frames(() => !Shown()));
    }
}
