// Stands in for the effects part of the Unity scene (V14 to V16): the study information listener,
// the grass (GrassLoader, Grass_Pooler with RenderFindVisible), the snow on the ground and the
// falling snow and rain, with their inspector values. Meshes, materials, shaders, compute shaders,
// textures and the grass points are placeholders made here. "--ois-up" on the command line sets the
// listener's up flag, as the inspector does.
using System;
using System.Linq;
using UnityEngine;

public static partial class Scene
{
    public static OIS2Listener oisListener;
    public static GrassLoader grass;
    public static Grass_Pooler grassPooler;
    public static Weather_Effect_Snow snow;
    public static SnowFallables snowFall;
    public static RainFallables rainFall;

    /// <summary>A one-unit quad standing up from the ground, for grass blades, flakes and drops.</summary>
    static Mesh Quad() => new Mesh
    {
        name = "Quad",
        vertices = new[] { new Vector3(-0.5f, 0, 0), new Vector3(0.5f, 0, 0), new Vector3(0.5f, 1, 0), new Vector3(-0.5f, 1, 0) },
        triangles = new[] { 0, 2, 1, 0, 3, 2 },
    };

    static Material PlaceholderMaterial(string name) => new Material(new Shader { name = name }) { name = name };

    /// <summary>
    /// Builds the effects. Call it after BuildCore (the camera and Weather_Main, whose snow ground and
    /// snow fall objects it fills and switches on) and before the first frame.
    /// </summary>
    public static void BuildEffects()
    {
        oisListener = AddScript<OIS2Listener>(CrowdObject("OIS2Listener"));
        oisListener.up = Environment.GetCommandLineArgs().Contains("--ois-up");

        // Grass points: a grid over the whole 100 by 100 square that GrassLoader splits into cells.
        var grassData = new GrassPositionScriptableObject { name = "DBV_GrassData" };
        for (int x = 0; x < 50; x++)
        {
            for (int z = 0; z < 50; z++) grassData.points.Add(new Vector3(x * 2 - 48.5f, 0, z * 2 - 48.5f));
        }
        Texture2D dither = new Texture2D(4, 4) { name = "Dither" };
        grass = AddScript<GrassLoader>(CrowdObject("GrassLoader"), g =>
        {
            g.grassMesh = Quad();
            g.instancedGrassMaterial = PlaceholderMaterial("Grass/Instanced");
            g.instancedConsumeGrassMaterial = PlaceholderMaterial("Grass/InstancedConsume");
            g.grassStorage = grassData;
            g.cullShader = new ComputeShader { name = "GrassCull" };
            g.convertArrayShader = new ComputeShader { name = "GrassConvertArray" };
            g.bottomLeftCorner = new Vector3(-50, 0, -50);
            g.distanceBounds = new Vector2(20, 60);
            g.ditherTexture = dither;
            g.ditherSize = 1;
            g.doCulling = true;
            g.doCells = true;
        });
        GameObject blade = CrowdPrefab("Grass");
        grassPooler = AddScript<Grass_Pooler>(CrowdObject("Grass_Pooler"), p =>
        {
            p.grassPrefab = blade;
            p.data = grassData;
        });
        AddScript<RenderFindVisible>(CrowdObject("RenderFindVisible"), r =>
        {
            r.renderTextureRelativeScaleToRealTexture = 0.1f;
            r.replacementShader = new Shader { name = "Grass/Visible" };
            r.planeFallBack = true;
            r.debug = false;
        });

        // Snow on the ground: the ground object's place and scale (a 10-unit plane scaled by 10) bound it.
        GameObject ground = weather.snowGroundGameObject;
        ground.transform.localScale = new Vector3(10, 1, 10);
        snow = AddScript<Weather_Effect_Snow>(CrowdObject("Weather_Effect_Snow"), s =>
        {
            s.drawShader = new Shader { name = "Snow/Draw" };
            s.fallShader = new Shader { name = "Snow/Fall" };
            s.batchDrawShader = new Shader { name = "Snow/BatchDraw" };
            s.snowObject = ground.transform;
            s.snowMaterial = PlaceholderMaterial("Snow/Ground");
            s.loadFromThisTexture = new Texture2D(16, 16) { name = "Snow_Splatmap" };
            s.walkRange = 1; s.snowRange = 100; s.drawStrength = 1; s.drawRange = 100;
            s.fallChance = 0.05f; s.fallStr = 0.1f; s.kernelSize = 3; s.spread = 1; s.distance = 1;
            s.traksEnabled = true; s.regenEnabled = true;
        });
        weather.weatherEffects.Add(snow);

        Texture2D wind = new Texture2D(16, 16) { name = "Wind" };
        snowFall = AddScript<SnowFallables>(weather.snowFallGameObject, s =>
        {
            s.snowFallableMaterial = PlaceholderMaterial("Snow/Fallable");
            s.logicAndCullComputeShader = new ComputeShader { name = "SnowFallables" };
            s.fallableMesh = Quad();
            s.ditherTexture = dither; s.windTexture = wind;
            s.threeDCullBounds = new Vector2(10, 80); s.ditherSize = 1;
            s.windSpeed = 1; s.windSize = 20; s.windAmount = 0.5f;
            s.textureOffset = new Vector3(-50, 0, -50); s.textureSideLength = 100; s.textureResolution = 64;
        });
        rainFall = AddScript<RainFallables>(CrowdObject("RainFall"), r =>
        {
            r.rainFallableMaterial = PlaceholderMaterial("Rain/Fallable");
            r.logicAndCullComputeShader = new ComputeShader { name = "RainFallables" };
            r.fallableMesh = Quad();
            r.ditherTexture = dither; r.windTexture = wind;
            r.gravitySpeed = 2; r.threeDCullBounds = new Vector2(10, 80); r.ditherSize = 1;
            r.windSpeed = 1; r.windSize = 20; r.windAmount = 0.5f;
            r.textureOffset = new Vector3(-50, 0, -50); r.textureSideLength = 100; r.textureResolution = 64;
        });
        ground.SetActive(true);
        weather.snowFallGameObject.SetActive(true);
    }
}
