/*
 * Scatters snow particles over a square area and draws them on the GPU each frame. Start raycasts
 * the scene into a height grid (GenerateHeightTexture), then bakes particles above that grid into
 * a compute buffer (BakeSnowFallables), and UpdateCuller pushes every setting to the compute
 * shader and material. Each Update, RunSnowFallables passes the camera planes, runs the compute
 * kernel, which appends visible particle indexes, and draws only those instances indirectly. The
 * heightArray must exist before baking, and the three compute buffers must exist before any frame
 * runs.
 */
using System;
using UnityEngine;

public class SnowFallables : MonoBehaviour
{
    [Header("Settings")]
    public int snowFallableCount = 20000;
    public float heightCut = 4;
    public float t1 = 1;
    public float t3 = 1;
    /// <summary>
    /// The field order and types give seven floats (28 bytes); the stride given to fallablesBuffer
    /// and the shader's struct must match this layout.
    /// </summary>
    private struct snowFallable
    {
        public Vector3 pos;
        public Vector3 vel;
        public float random;

        public snowFallable(Vector3 pos)
        {
            this.pos = pos;
            this.vel = Vector3.zero;
            // Each particle gets its own value in [0, 1]; velocity starts at zero, so any motion
            // comes from the compute shader.
            this.random = UnityEngine.Random.Range(0f, 1f);
        }
    }

    [Header("Referneces")]
    public Material snowFallableMaterial;
    public ComputeShader logicAndCullComputeShader;
    public Mesh fallableMesh;
    [Space]
    public Texture2D ditherTexture;
    public Texture2D windTexture;
    [Space]
    public Vector2 threeDCullBounds;
    [Space]
    public float ditherSize;
    [Space]
    public float windSpeed;
    public float windSize;
    public float windAmount;

    [Header("Baking")]
    public Vector3 textureOffset;
    public float textureSideLength;
    public int textureResolution;
    [Space]
    public Texture2D heightTexture;
    /// <summary>
    /// CPU copy of the height grid; baking reads heights from here, not from heightTexture.
    /// </summary>
    private Color[] heightArray;

    /// <summary>
    /// Indirect draw arguments: index count, instance count, start index, base vertex, start
    /// instance; the last three stay 0.
    /// </summary>
    private uint[] arguments = new uint[5];

    private bool currentlyUpdating = true;

    //test
    [Header("Testing")]
    public bool update;
    public bool updateValues;
    public bool genHeight;
    [Space]
    public bool test1;
    public bool test2;
    public bool test3;
    public float t2;

    private void BakeSnowFallables()
    {
        update = false;

        snowFallable[] snowFallables = new snowFallable[snowFallableCount];
        int tries = snowFallableCount * 2;
        for (int i = 0; i < snowFallableCount; i++)
        {
            Vector3 newPos = textureOffset + new Vector3(UnityEngine.Random.Range(0, textureSideLength), 0, UnityEngine.Random.Range(0, textureSideLength));
            float heightCloseToPos = GetHeightAtPosition(newPos);
            // Stored heights are clamped to [-10, 10], so the spawn range up to 20 is never empty;
            // a particle starts between the ground under it and 20.
            snowFallables[i] = new snowFallable(newPos + (Vector3.up * UnityEngine.Random.Range(heightCloseToPos, 20)));
            tries--;
            if (tries <= 0)
            {
                Debug.Log("AAA");
                return;
            }
        }
        if (test1) foreach (snowFallable item in snowFallables)
            {
                Debug.DrawRay(item.pos, Vector3.up, Color.white, 10);
            }
        Debug.Log("Working with a total of " + snowFallables.Length + " snow fallable objects");

        // The old GPU buffers are released before new ones replace them, since rebaking through
        // the update flag runs this again.
        ReleaseBuffers();

        // Append buffer: each frame the kernel appends the indexes of the particles it keeps, and
        // the material reads them as fallableIndexes.
        fallableIndexBuffer = new ComputeBuffer(snowFallables.Length, sizeof(int), ComputeBufferType.Append);
        fallableArgumentsBuffer = new ComputeBuffer(1, arguments.Length * sizeof(uint), ComputeBufferType.IndirectArguments);

        fallablesBuffer = new ComputeBuffer(snowFallables.Length, 3 * sizeof(float) + 3 * sizeof(float) + 1 * sizeof(float));
        fallableIndexBuffer.SetCounterValue(0);

        fallablesBuffer.SetData(snowFallables);

        // Indirect args
        //The number of indices
        arguments[0] = (fallableMesh != null) ? fallableMesh.GetIndexCount(0) : 0;

        //Number of instances
        arguments[1] = (uint)snowFallables.Length;

        fallableArgumentsBuffer.SetData(arguments);

        logicAndCullComputeShader.SetBuffer(0, "fallables", fallablesBuffer);
        logicAndCullComputeShader.SetBuffer(0, "outputIndexes", fallableIndexBuffer);

        snowFallableMaterial.SetBuffer("fallables", fallablesBuffer);
        snowFallableMaterial.SetBuffer("fallableIndexes", fallableIndexBuffer);



        // The new buffers are bound above, so only the scalar settings and textures remain to be
        // pushed.
        UpdateCuller();
    }

    /// <summary>
    /// Can be called again at any time (updateValues, genHeight) to resend inspector values without
    /// rebaking particles.
    /// </summary>
    private void UpdateCuller()
    {
        logicAndCullComputeShader.SetTexture(0, "heightMap", heightTexture);
        logicAndCullComputeShader.SetFloat("gravitySpeed", 0.5f);
        logicAndCullComputeShader.SetFloat("heightCull", heightCut);
        logicAndCullComputeShader.SetInt("maxFallableIndex", snowFallableCount);

        logicAndCullComputeShader.SetVector("texToPosOffset", textureOffset);
        logicAndCullComputeShader.SetFloat("texToPosSideLength", textureSideLength);
        logicAndCullComputeShader.SetFloat("texToPosReso", textureResolution);

        snowFallableMaterial.SetVector("texToPosOffset", textureOffset);
        snowFallableMaterial.SetFloat("texToPosSideLength", textureSideLength);
        snowFallableMaterial.SetFloat("texToPosReso", textureResolution);
        snowFallableMaterial.SetTexture("_HeightMap", heightTexture);

        logicAndCullComputeShader.SetTexture(0, "ditherTex", ditherTexture);
        // Sent as two floats because SetFloats packs raw values; x and y of the Vector2 are the
        // bounds.
        logicAndCullComputeShader.SetFloats("threeDCullDistanceBounds", new float[] { threeDCullBounds.x, threeDCullBounds.y });
        logicAndCullComputeShader.SetInt("ditherTexSizeX", ditherTexture.width);
        logicAndCullComputeShader.SetFloat("ditherSize", ditherSize);

        snowFallableMaterial.SetFloat("t1", t1);
        snowFallableMaterial.SetFloat("t2", t2);
        snowFallableMaterial.SetFloat("t3", t3);

        logicAndCullComputeShader.SetTexture(0, "windMap", windTexture);
        logicAndCullComputeShader.SetFloat("windSpeed", windSpeed);
        logicAndCullComputeShader.SetFloat("windSize", windSize);
        logicAndCullComputeShader.SetFloat("windAmount", windAmount);
    }

    /// <summary>
    /// Maps a world position to a row-major texel index in the height grid. Example: offset 0, side
    /// length 100, resolution 256, pos (50, 0, 25) gives texel (128, 64) and index 128 + 64 * 256 =
    /// 16512. Indexes outside the grid fall back to texel 0.
    /// </summary>
    private int PosToHeightMapIndex(Vector3 pos)
    {
        Vector3 texelPos = pos - textureOffset;
        texelPos = (texelPos / textureSideLength) * textureResolution;
        int texelIndex = Mathf.FloorToInt(texelPos.x) + (Mathf.FloorToInt(texelPos.z) * textureResolution);
        if (texelIndex < 0 || texelIndex >= (textureResolution * textureResolution))
        {
            return 0;
        }
        else
        {
            return texelIndex;
        }
    }

    // gets the closest height to a position by looking at the height map
    private float GetHeightAtPosition(Vector3 pos)
    {
        // Reverses the encoding in GenerateHeightTexture: red 0.75 gives (0.75 * 2 - 1) * 10 = 5.
        return (heightArray[PosToHeightMapIndex(pos)].r * 2 - 1) * 10;
    }

    void GenerateHeightTexture()
    {
        genHeight = false;

        heightArray = new Color[textureResolution * textureResolution];
        {
            // World distance between neighbouring samples; the grid covers textureSideLength on X
            // and Z from textureOffset.
            float sideStep = textureSideLength / textureResolution;

            float GetHeightAtCoord(Vector3 coord)
            {
                RaycastHit hit;
                // Casts down from 100 units above the sample point; a miss counts as the lowest
                // height, -10.
                if (Physics.Raycast(coord + (Vector3.up * 100), -Vector3.up, out hit, float.PositiveInfinity))
                {
                    return (Mathf.Clamp(hit.point.y, -10, 10));
                }
                return (-10);
            }

            for (int row = 0; row < textureResolution; row++)
            {
                for (int col = 0; col < textureResolution; col++)
                {
                    int index = col + row * textureResolution;
                    // Rows step along Z and columns along X, which matches the x + z * resolution
                    // order used by PosToHeightMapIndex.
                    float height = GetHeightAtCoord(textureOffset + (((Vector3.forward * row) + (Vector3.right * col)) * sideStep));
                    // Maps [-10, 10] to [0, 1] for the red channel: height 5 gives (1 + 0.5) / 2 =
                    // 0.75.
                    float encodedHeight = ((1 + (height / 10)) / 2);
                    heightArray[index] = new Color(encodedHeight, 0, 0, 1);

                    if (test3)
                        heightArray[index] = (height > heightCut) ? Color.black : Color.white;
                }
            }
        }

        // A new texture is created each time; Update destroys the previous one before calling this
        // again.
        heightTexture = new Texture2D(textureResolution, textureResolution);
        heightTexture.SetPixels(heightArray);
        heightTexture.Apply();
    }

    private ComputeBuffer fallablesBuffer;
    private ComputeBuffer fallableIndexBuffer;
    private ComputeBuffer fallableArgumentsBuffer;

    private void SetCameraFrustrum()
    {
        Camera cam = Camera.main;

        // Combined view-projection matrix; adding or subtracting row 3 and rows 0 and 1 yields the
        // four side clipping planes of the camera frustum.
        Matrix4x4 viewProj = cam.projectionMatrix * cam.worldToCameraMatrix;
        Vector4 row0 = viewProj.GetRow(0);
        Vector4 row1 = viewProj.GetRow(1);
        Vector4 row3 = viewProj.GetRow(3);

        // Only the xyz part of each plane is kept, so the plane distance (w) is dropped.
        Vector3[] plane = new Vector3[4];
        plane[0] = (row3 + row0);
        plane[1] = row3 - row0;
        plane[2] = (row3 + row1);
        plane[3] = row3 - row1;

        // Laid out as x of all four planes, then all y, then all z (12 floats).
        float[] normalComponents = new float[plane.Length * 3];
        for (int i = 0; i < plane.Length; i++)
        {
            normalComponents[i] = plane[i].x;
            normalComponents[i + 4] = plane[i].y;
            normalComponents[i + 8] = plane[i].z;
        }

        logicAndCullComputeShader.SetFloats("cameraPos", new float[] { cam.transform.position.x, cam.transform.position.y, cam.transform.position.z });
        logicAndCullComputeShader.SetFloats("cameraFrustumNormals", normalComponents);
    }

    private void RunSnowFallables()
    {
        SetCameraFrustrum();

        // do the logic
        logicAndCullComputeShader.SetFloats("time", new float[] { Time.time, Time.deltaTime });
        // The append counter is reset so each frame's index list starts empty.
        fallableIndexBuffer.SetCounterValue(0);
        // One thread group per 1024 particles, rounded up: 20000 particles give 20 groups.
        logicAndCullComputeShader.Dispatch(0, Mathf.CeilToInt(snowFallableCount / 1024f), 1, 1);
        // Writes the number of appended indexes at byte offset 4, the instance count slot, so only
        // particles kept this frame are drawn.
        ComputeBuffer.CopyCount(fallableIndexBuffer, fallableArgumentsBuffer, 4);

        // The 1000-unit bounds around the origin are what Unity tests against the camera for this
        // whole draw.
        Graphics.DrawMeshInstancedIndirect(fallableMesh, 0, snowFallableMaterial, new Bounds(Vector3.zero, new Vector3(1000.0f, 1000.0f, 1000.0f)), fallableArgumentsBuffer);

    }

    // Start is called before the first frame update
    void Start()
    {
        // Heights must exist first because baking samples heightArray.
        GenerateHeightTexture();
        BakeSnowFallables();
        // Until this is cleared, Update returns early and nothing is dispatched or drawn.
        currentlyUpdating = false;
    }

    // Update is called once per frame
    void Update()
    {
        if (currentlyUpdating) return;

        if (update)
        {
            BakeSnowFallables();
        }
        if (genHeight)
        {
            // The old texture is destroyed, so the new one is handed to the shader and material.
            Destroy(heightTexture);
            GenerateHeightTexture();
            UpdateCuller();
        }
        if (updateValues)
        {
            UpdateCuller();
        }
        RunSnowFallables();

        if (test2)
        {
            Vector3 origin = textureOffset;
            Vector3 farCorner = (textureOffset + (Vector3.right * textureSideLength) + (Vector3.forward * textureSideLength));
            Vector3 forwardCorner = (textureOffset + (Vector3.forward * textureSideLength));
            Vector3 rightCorner = (textureOffset + (Vector3.right * textureSideLength));

            Debug.DrawLine(origin, farCorner, Color.red);
            Debug.DrawLine(farCorner, forwardCorner, Color.red);
            Debug.DrawLine(forwardCorner, rightCorner, Color.red);
            Debug.DrawLine(origin, rightCorner, Color.red);

            Debug.DrawRay(origin, Vector3.up * 10, Color.red);
        }
    }

    /// <summary>
    /// Not at OnDisable: the snow fall object is switched off and on, and Start bakes only once.
    /// </summary>
    private void OnDestroy()
    {
        // Releases the GPU buffers; the null checks cover the case where baking never ran.
        ReleaseBuffers();
    }

    private void ReleaseBuffers()
    {
        if (fallablesBuffer != null)
        {
            fallablesBuffer.Release();
        }
        if (fallableIndexBuffer != null)
        {
            fallableIndexBuffer.Release();
        }
        if (fallableArgumentsBuffer != null)
        {
            fallableArgumentsBuffer.Release();
        }
    }

    void OnGUI()
    {
        if (test2)
        {
            // Drawing textures in OnGUI is only done during the repaint event; the height map is
            // shown at 500 by 500 pixels in the top-left corner.
            if (Event.current.type.Equals(EventType.Repaint))
            {
                if (heightTexture != null)
                {
                    Graphics.DrawTexture(new Rect(0, 0, 500, 500), heightTexture);
                }
            }
        }
    }
}
