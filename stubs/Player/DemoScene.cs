// Stands in for the demo scene of the Unity project (V17): a camera, Demo with its grid prefabs, mesh
// and material, and Divide_Agents_For_Demo over two rects with its agent prefab and count text, made
// in code with their inspector values. The Player loads it instead of the main scene with "--demo".
using System.Linq;
using UnityEngine;

public static partial class Scene
{
    public static Demo demo;
    public static Divide_Agents_For_Demo divider;

    /// <summary>Builds the demo scene; Demo lays out its grid in the chosen mode on the first frame.</summary>
    public static void BuildDemo(Demo.Mode mode)
    {
        GameObject cameraObject = CrowdObject("Main Camera", new Vector3(0, 60, -60));
        cameraObject.transform.LookAt(new Vector3(0, 0, 10));
        cameraObject.AddComponent(typeof(Camera));

        demo = AddScript<Demo>(CrowdObject("Demo"), d =>
        {
            d.sideCount = 20;
            d.mode = mode;
            d.update = true;
            d.objectA = CrowdPrefab("Cube");
            d.objectB = CrowdPrefab("Instanced cube");
            d.meshC = Quad();
            d.materialC = PlaceholderMaterial("Demo/Instanced");
        });

        Transform Area(string name, Vector3 position, Vector3 scale)
        {
            Transform area = CrowdObject(name, position).transform;
            area.localScale = scale;
            return area;
        }
        GameObject canvas = CrowdObject("Canvas");
        canvas.AddComponent(typeof(Canvas));
        divider = AddScript<Divide_Agents_For_Demo>(CrowdObject("Divide_Agents_For_Demo"), d =>
        {
            d.rects = new[] { Area("Hall", new Vector3(-60, 0, 0), new Vector3(60, 1, 40)), Area("Corridor", new Vector3(-60, 0, 40), new Vector3(40, 1, 30)) };
            d.agentPrefab = CrowdPrefab("Agent", "Top", "Bottom");
            d.countText = UIText("Count", canvas);
        });
    }

    /// <summary>For the log: the demo's mode and what it placed (or drew), and the divider's agents.</summary>
    public static string DemoStatus()
    {
        string shown;
        if (demo.mode == Demo.Mode.Manual_GPU_Instancing)
        {
            // The instance count is the second of the last indirect draw's five arguments.
            var args = new uint[5];
            Graphics.indirectArguments?.GetData(args);
            shown = args[1] + " instances drawn";
        }
        else
        {
            shown = Object.FindObjectsOfType(typeof(MeshRenderer)).Count(r => r.name == demo.objectA.name + "(Clone)" || r.name == demo.objectB.name + "(Clone)") + " placed";
        }
        return $"DEMO: {demo.mode}, {shown} | agentCount {divider.agentCount} range {divider.range} loadedAgents {divider.loadedAgents}";
    }
}
