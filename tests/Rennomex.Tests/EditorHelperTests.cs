/*
 * Drives editor helper components by calling their public methods directly on freshly built engine
 * objects, then asserts the resulting hierarchy, positions or data. Place, Add and Child build
 * bare objects. Nav builds a two-classroom nav network that the light, sign, node and save tests
 * start from, and it registers that network as Dude_Main.instance so helpers that look up
 * classrooms can find it. Each test first calls EngineLoop.Reset, so objects left by earlier tests
 * cannot be found by later ones.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>V18: the editor helpers, called as the inspector calls them.</summary>
[Collection("Engine")]
public class EditorHelperTests
{
    static Transform Place(Vector3 position)
    {
        Transform transform = new GameObject().transform;
        transform.position = position;
        return transform;
    }

    /// <summary>
    /// The default position is the origin; the cast is needed because the non-generic AddComponent
    /// returns a plain Component.
    /// </summary>
    static T Add<T>(Vector3 position = default) where T : Component => (T)Place(position).gameObject.AddComponent(typeof(T));

    static Transform Child(Transform parent, string name)
    {
        Transform child = new GameObject { name = name }.transform;
        child.SetParent(parent);
        return child;
    }

    /// <summary>A nav network being edited: class tasks 1004 at the origin and 1005 ten units along x.</summary>
    static Dude_Main Nav()
    {
        EngineLoop.Reset();
        var gameObject = new GameObject();
        // The object stays inactive for the whole test; only the component's fields and lists are
        // used.
        gameObject.SetActive(false);
        var main = (Dude_Main)gameObject.AddComponent(typeof(Dude_Main));
        main.data = new Pathfinding_data_scriptable_object();
        Dude_Main.instance = main;
        main.tasks.Add(new Dude_Task.ClassTask { name = "1004", id = 0 });
        main.tasks.Add(new Dude_Task.ClassTask { name = "1005", id = 1 });
        main.AddPathNode(Vector3.zero).task = 0;
        // Passing nodes[0] links the second node to the first, and each task value is the index of
        // the matching class task in tasks.
        main.AddPathNode(new Vector3(10, 0, 0), main.nodes[0]).task = 1;
        return main;
    }

    [Fact]
    public void ChildUnpackerMovesChildrenOfMatchingParentsUp()
    {
        EngineLoop.Reset();
        Transform shelf = new GameObject { name = "Shelf" }.transform;
        Transform group = Child(shelf, "Group_1");
        Child(group, "Book_1");
        Child(group, "Book_2");
        Child(shelf, "Lamp");
        var unpacker = Add<ChildUnpacker>();
        unpacker.obj = shelf;
        unpacker.removeParentsWithThisName = "Group";

        unpacker.Unpack();

        // Only Group_1 matches "Group", so its books move up to shelf after the existing Lamp, and
        // the emptied group is destroyed. The engine's overloaded == reports a destroyed object as
        // null.
        Assert.Equal(new[] { "Lamp", "Book_1", "Book_2" }, shelf.Cast<Transform>().Select(t => t.name));
        Assert.True(group == null);
    }

    [Fact]
    public void RotationHelperTurnsObjectsTowardsTheTargetAroundTheVertical()
    {
        EngineLoop.Reset();
        var helper = Add<Rotation_Helper>();
        helper.objects = new[] { Place(new Vector3(0, 5, 0)), Place(new Vector3(10, 5, 10)) };
        helper.lookPosition = new Vector3(10, 0, 0);

        helper.LookAtTarget();

        // Heights are ignored. From (0,5,0) the target lies along +x. From (10,5,10) the offset is
        // (0,-10), so that object faces -z.
        Assert.True(helper.objects[0].forward == Vector3.right);
        Assert.True(helper.objects[1].forward == -Vector3.forward);
    }

    [Fact]
    public void PlaceBooksLaysOutTheGridBetweenStartAndEnd()
    {
        EngineLoop.Reset();
        var books = Add<Place_Books>();
        books.start = new Vector3(0, 0, 0);
        books.end = new Vector3(2, 1, 0);
        books.booksInX = 3;
        books.booksInY = 2;

        books.GeneratePositions();

        // The step is (2-0)/(3-1)=1 in x and (1-0)/(2-1)=1 in y. Positions run column by column:
        // each x value is listed with y 0 and then y 1.
        Assert.Equal(new[] { new Vector3(0, 0, 0), new Vector3(0, 1, 0), new Vector3(1, 0, 0), new Vector3(1, 1, 0), new Vector3(2, 0, 0), new Vector3(2, 1, 0) }, books.bookPositions);

        // Four books on each slot, centred on it.
        books.possibleBooks = new[] { new GameObject() };
        books.minBooksOnSlot = books.maxBooksOnSlot = 4;
        books.bookStep = 1;
        books.resetRot = true;
        books.PlaceBooks();
        // The 6 slots times 4 books give 24. With bookStep 1, four books centred on z 0 sit at
        // ±0.5 and ±1.5.
        Assert.Equal(24, books.placedBooks.Count);
        Assert.Equal(new[] { -1.5f, -0.5f, 0.5f, 1.5f }, books.placedBooks.Take(4).Select(b => b.transform.position.z));
    }

    [Fact]
    public void AnimationCreatorAddsStepsAndRemovesTheSelectedOne()
    {
        EngineLoop.Reset();
        var creator = Add<Dude_Animation_Creator>();
        var task = new Dude_Task.AnimationTask { animations = null };
        // Init accepts a task with no animation list; after the Adds the test reads
        // task.animations, so Add must create that list.
        creator.Init(task);
        creator.Add(new Vector3(1, 0, 0));
        creator.Add(new Vector3(2, 0, 0));

        creator.Increment(1);
        Assert.Equal(1, creator.anim.pos.x);
        creator.Remove();

        // Removing the selected step at x 1 leaves only the x 2 step, and that step becomes the
        // selection.
        Assert.Equal(2, task.animations.Single().pos.x);
        Assert.Same(task.animations[0], creator.anim);
    }

    [Fact]
    public void ClassroomToolDataKeepsItsLayoutThroughSerialization()
    {
        var room = new Classroom_Tool_Objects.Classroom(Vector3.zero, new Vector3(8, 0, 6)) { className = "1004" };
        var seat = new Classroom_Tool_Objects.Seat(new Vector3(1, 0, 1));
        seat.things.Add(new Classroom_Tool_Objects.Thing(new Vector3(1, 0, 2), Quaternion.identity, null));
        room.rows.Add(new Classroom_Tool_Objects.Row { seats = { seat } });
        var save = new Classroom_Save { classes = { room } };

        // A round trip through JsonUtility must keep the nested rows, seats and things, and the
        // default false value of locked.
        var copy = JsonUtility.FromJson<Classroom_Save>(JsonUtility.ToJson(save)).classes.Single();

        Assert.Equal(("1004", new Vector3(8, 0, 6), false), (copy.className, copy.end, copy.locked));
        Assert.Equal(new Vector3(1, 0, 2), copy.rows.Single().seats.Single().things.Single().pos);
    }

    [Fact]
    public void AutomaticLightLinksTheClosestClassroomAndDoor()
    {
        Nav();
        Automatic_Animation Door(Vector3 position)
        {
            Transform place = Place(position);
            // The door is added while its object is inactive, so its sample lines are set before
            // the object is switched on.
            place.gameObject.SetActive(false);
            var door = (Automatic_Animation)place.gameObject.AddComponent(typeof(Automatic_Animation));
            door.relativeSamplePositions = new Automatic_Animation.Line[0];
            place.gameObject.SetActive(true);
            return door;
        }
        Door(new Vector3(0, 0, 2));
        Automatic_Animation near = Door(new Vector3(10, 0, 2));
        // The light at (9,3,0) is nearer the 1005 node at x 10, so the stale "old" name is
        // replaced and the door at (10,0,2) is chosen over the one at the origin.
        var light = Add<Automatic_Light>(new Vector3(9, 3, 0));
        light.effectedClassroomNames = new List<string> { "old" };

        light.AutoConfigure();

        Assert.Equal(new[] { "1005" }, light.effectedClassroomNames);
        Assert.Same(near, light.thisRoomDoor);
        Assert.Same(Dude_Main.instance.tasks[1], light.classrooms.Single());
    }

    [Fact]
    public void ClassInfoConnectsToTheClosestClassroom()
    {
        Dude_Main main = Nav();
        var sign = Add<Class_info>(new Vector3(2, 3, 0));

        // At (2,3,0) the nearest node is the one at the origin, which belongs to class 1004.
        sign.AutomaticConnect();

        Assert.Equal("1004", sign.connectedClassName);
        Assert.Same(main.tasks[0], sign.classTask);
    }

    [Fact]
    public void NavNodesKeepTheirIdsWhenRemovedAndReused()
    {
        Dude_Main main = Nav();
        Dude_Main.PathfindingNode last = main.AddPathNode(new Vector3(20, 0, 0), main.nodes[1]);

        // Removing the middle node keeps the list length at 3 and clears the links on both of its
        // neighbours. A later add refills that slot instead of appending.
        main.RemovePathNode(1);
        Assert.Equal(3, main.nodes.Count);
        Assert.Empty(main.nodes[0].connectedNodes);
        Assert.Empty(last.connectedNodes);
        Dude_Main.PathfindingNode reused = main.AddPathNode(new Vector3(5, 0, 0), main.nodes[0]);
        Assert.Same(reused, main.nodes[1]);
        // Removing the last node does shrink the list, leaving ids 0 and 1 with only the new link.
        main.RemovePathNode(2);

        Assert.Equal(2, main.nodes.Count);
        Assert.Equal(new[] { 0, 1 }, main.nodes.Select(n => n.id));
        Assert.Equal(new[] { 1 }, main.nodes[0].connectedNodes);
    }

    [Fact]
    public void SavedTasksLoadBackAsTheSameTasks()
    {
        Dude_Main main = Nav();
        main.tasks.Add(new Dude_Task.LineTask { name = "Queue", minTime = 2.5f });

        Dude_Main.SaveTasks();
        // Clearing data.tasks between save and load means that only what SaveTasks wrote can
        // produce the three tasks checked below.
        main.data.tasks = null;
        Dude_Main.LoadTasks();

        Assert.Equal(new[] { "Class 1004", "Class 1005", "Line Queue" }, main.tasks.Select(t => t.GetType() + " " + t.name));
        Assert.Equal(2.5f, ((Dude_Task.LineTask)main.tasks[2]).minTime);
    }
}
