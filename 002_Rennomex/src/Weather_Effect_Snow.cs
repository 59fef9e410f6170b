using System.Collections.Generic;
using UnityEngine;
using static Weather_Main;

/// <summary>
/// Snow effect that keeps two render textures: a fall/track layer that footprints press into and
/// regen refills, and a terrain offset layer that can be loaded from and saved to a texture asset.
/// </summary>
public class Weather_Effect_Snow : WeatherEffect {
    // Start is called before the first frame update - Notes: Any initial setup should be done in the setup so we can rebake our snowmap real time.


    public static Weather_Effect_Snow instance;


    public bool isOn;

    [Header("Textures")]
    public RenderTexture snowFallTexture;
    public RenderTexture snowTerrainTexture;
    public Texture2D dudeFrameWalkTexture; //To draw where the dudes are walking, used as co-ordinate array - dudeframeWalk, then convert it to a texture and then draw it onto snowfalltex.

    [Header("Shaders")]
    public Shader drawShader;
    public Shader fallShader;
    public Shader batchDrawShader;

    [Header("References")]
    public Transform snowObject; //The position will be used as referecne, as the edges are used as boundrys etc..

    [Header("Values")]
    public float walkRange; //Stores how wide to make the texture around the dude.

    public float snowRange;
    [Range(-10f, 10f)] public float drawStrength;
    [Range(0, 10000f)] public float drawRange;
    [Range(0, 1f)] public float fallChance;
    [Range(-5f, 5f)] public float fallStr;
    public float kernelSize;
    public float spread;
    public float distance;

    [Header("Settings")]
    public bool traksEnabled;
    public bool regenEnabled;

    [Header("Testing")]
    public Texture2D loadFromThisTexture;
    public Material snowMaterial;
    [HideInInspector]
    public Material drawMaterial;

    [HideInInspector]
    public Material batchDrawMaterial;

    [HideInInspector]
    public Material fallMaterial;

    /// <summary>
    /// Side length in pixels of the snow textures; it falls back to 1024 when no flowmap instance
    /// exists yet.
    /// </summary>
    private int reso; //Resolution decided by our dude mud.

    /// <summary>
    /// Pixel coordinates of footprints queued since the last frame; filled by AddSnowUpdate and
    /// emptied by Update.
    /// </summary>
    List<Vector2> footprintPixels = new List<Vector2>();

    private Vector3 snowPos;
    private Vector3 snowSize;
    private int texWidth;
    private Texture2D walkTextureCopy;

    void Awake() {
        instance = this;
    }

    public override void Poke() {
    }

    /// <summary>
    /// Safe to call again: existing render textures are kept, but the walk texture and the three
    /// materials are created anew each call.
    /// </summary>
    public void Setup() {
        reso = Dude_Flowmap.instance != null ? Dude_Flowmap.instance.flowMapResolution : 1024;

        if (snowFallTexture == null) snowFallTexture = new RenderTexture(reso, reso, 0, RenderTextureFormat.ARGBHalf);
        if (snowTerrainTexture == null) snowTerrainTexture = new RenderTexture(reso, reso, 0, RenderTextureFormat.ARGBHalf);

        //Load texture
        if (loadFromThisTexture != null) {
            // The blit copies the saved terrain offset into the render texture so a baked snow
            // shape survives restarts.
            RenderTexture.active = snowTerrainTexture;
            Graphics.Blit(loadFromThisTexture, snowTerrainTexture);
            RenderTexture.active = null;
        }

        // Sized from the fall texture so walk pixels map one to one onto it when the track shader
        // samples it.
        dudeFrameWalkTexture = new Texture2D(snowFallTexture.width, snowFallTexture.height);
        Color[] clearColorsFrameDude = dudeFrameWalkTexture.GetPixels();
        for (int k = 0; k < clearColorsFrameDude.Length; k++) {
            clearColorsFrameDude[k] = Color.black; //Clear the map!
        }
        dudeFrameWalkTexture.SetPixels(clearColorsFrameDude);

        drawMaterial = new Material(drawShader);
        fallMaterial = new Material(fallShader);
        batchDrawMaterial = new Material(batchDrawShader);

        drawMaterial.SetVector("_Color", Color.red);
        fallMaterial.SetVector("_Color", Color.red);
        batchDrawMaterial.SetVector("_Color", Color.red);
        snowMaterial.SetTexture("_DispSnowTex", snowFallTexture);
        snowMaterial.SetTexture("_DispOffsetTex", snowTerrainTexture);
    }

    void Start() {
        Setup();
    }

    /// <summary>
    /// Copies the terrain render texture back into loadFromThisTexture, resizing it first so
    /// ReadPixels covers the whole target.
    /// </summary>
    public void SaveSplatmap() {
        if(!loadFromThisTexture) {
            Debug.Log("Must define a 'loadFromThisTexture'");
            return;
        }

        // ReadPixels reads from the active render texture, so it has to be set before the read and
        // cleared afterwards.
        RenderTexture.active = snowTerrainTexture;
        loadFromThisTexture.Resize(snowTerrainTexture.width, snowTerrainTexture.height, TextureFormat.RGBAHalf, true);
        loadFromThisTexture.ReadPixels(new Rect(0, 0, snowTerrainTexture.width, snowTerrainTexture.height), 0, 0, false);
        loadFromThisTexture.Apply();
        RenderTexture.active = null;
    }

    // Update is called once per frame
    void Update() {
        if (!isOn) {
            return;
        }

        // Cached each frame for GetFirstIndex and ConvertToLocalRange, so positions queued before
        // the first enabled Update use zero values.
        snowPos = snowObject.position;
        snowSize = snowObject.localScale;
        texWidth = snowFallTexture.width;

        // Footprints are stamped red, uploaded once, drawn, then reset to black, so each frame
        // only shows that frame's steps. Workers add steps meanwhile, so they are taken out under
        // the lock.
        Vector2[] steps;
        lock (footprintPixels) { steps = footprintPixels.ToArray(); footprintPixels.Clear(); }
        foreach (Vector2 pixel in steps) {
            dudeFrameWalkTexture.SetPixel((int)pixel.x, (int)pixel.y, Color.red);
        }

        dudeFrameWalkTexture.Apply();

        DrawSnow();


        // The black reset is not uploaded here; it reaches the GPU with next frame's Apply.
        foreach (Vector2 pixel in steps) {
            dudeFrameWalkTexture.SetPixel((int)pixel.x, (int)pixel.y, Color.black);
        }
    }

    void DrawSnow() {
        // A shader cannot read and write the same render texture in one blit, so each pass copies
        // into this temporary and blits back through the material.
        RenderTexture temp = RenderTexture.GetTemporary(snowFallTexture.width, snowFallTexture.height, 0, RenderTextureFormat.ARGBHalf);

        batchDrawMaterial.SetFloat("_KernelSize", kernelSize);
        batchDrawMaterial.SetFloat("_Spread", spread);
        batchDrawMaterial.SetFloat("_Distance", distance);

        //Effect 1 - Draw tracks at our feet
        batchDrawMaterial.SetTexture("_DrawTexture", dudeFrameWalkTexture); //Set the pixels we drew onto dudFramewalkTex
        // The tracks pass runs before the fall pass, so fresh snow is added on top of this frame's
        // footprints.
        if (traksEnabled) Graphics.Blit(snowFallTexture, temp);
        if (traksEnabled) Graphics.Blit(temp, snowFallTexture, batchDrawMaterial); //these kind of blits copy the tex and run the shader on it.

        if (walkTextureCopy == null) walkTextureCopy = new Texture2D(dudeFrameWalkTexture.width, dudeFrameWalkTexture.height);
        Graphics.CopyTexture(dudeFrameWalkTexture, walkTextureCopy);

        //Effect 2 - Draw snow falling
        fallMaterial.SetFloat("_Chance", fallChance); //Chance that the effect runs
        fallMaterial.SetFloat("_Strength", fallStr); //how much snow it adds if the effect runs
        if (regenEnabled) Graphics.Blit(snowFallTexture, temp);
        if (regenEnabled) Graphics.Blit(temp, snowFallTexture, fallMaterial);


        RenderTexture.ReleaseTemporary(temp);
    }

    // Original Co-ordinate spot -> To word space -> Word space to local space. Dude moves, the map has to move
    public void AddSnowUpdate(Vector3 worldPos) { //Given a position ^.
        Vector3 pos = worldPos;
        int firstIndex = GetFirstIndex(ref pos);

        if (firstIndex < 0) {
            return;
        }

        lock (footprintPixels) {
            footprintPixels.Add(new Vector2(pos.x, pos.z));
        }
    }

    private Vector3 ConvertToLocalRange(Vector3 worldPos) {
        // Shifts by half of snowRange on X and Z, then divides, so the result is in snowRange
        // units.
        Vector3 offset = (Vector3.right + Vector3.forward) * snowRange / 2;
        return (worldPos - snowPos - offset) / snowRange;
    }

    /// <summary>
    /// Stamps drawMaterial into tex at worldPos; when the caller passes temp it is used and not
    /// released here.
    /// </summary>
    public void DrawToTexture(Vector3 worldPos, RenderTexture tex, RenderTexture temp = null) {
        if (snowFallTexture == null || snowTerrainTexture == null || drawMaterial == null) {
            Setup();
        }

        // Example: snowRange 100 gives a corner offset of (25, 0, 65).
        Vector3 corner = (Vector3.right * 0.5f + Vector3.forward * 1.3f) * snowRange / 2; //Coordinates of corner of map
        Vector3 pos = (worldPos - snowPos - corner) / snowRange;

        drawMaterial.SetVector("_Coords", new Vector4(-pos.x, -pos.z, 0, 0)); //Added this for offseting

        bool usingOwnTemp = temp != null;
        temp = temp != null ? temp : RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGBHalf);
        Graphics.Blit(tex, temp);
        Graphics.Blit(temp, tex, drawMaterial);

        if (!usingOwnTemp) RenderTexture.ReleaseTemporary(temp);
    }

    /// <summary>
    /// Works in pixels of texWidth over a side of snowSize.x times 10; the scale is multiplied by
    /// ten as the code stands.
    /// </summary>
    private int GetFirstIndex(ref Vector3 pos) {
        // Moves the origin from the object's centre to its corner; example: scale 5 gives a side
        // of 50, so centre offset 25 maps to 0.
        pos = pos - snowPos + snowSize * 10 / 2; //With respect to our snow Object which will be centered.
        int width = texWidth;
        float scaledWidth = snowSize.x * 10;

        // Only snowSize.x sets the side, so the square test assumes equal X and Z scale.
        if (pos.x > scaledWidth || pos.z > scaledWidth || pos.x < 0 || pos.z < 0) {
            return -1;
        }

        // Example: pos.x 25 on a side of 50 with width 1024 gives pixel 512; pos is left in pixels
        // for the caller.
        pos = (pos / scaledWidth) * width;
        return Mathf.FloorToInt(pos.x) + Mathf.FloorToInt(pos.z) * width;
    }
}
