/*
 * Simulates and draws rain-fallable particles on the GPU over a square area of terrain. Start
 * raycasts the terrain into a height array and texture, then bakes randomly placed particles into
 * a structured buffer. It binds that buffer, an append buffer of indexes and an indirect-arguments
 * buffer to both the compute shader and the material. Each frame the camera's side planes and time
 * are uploaded, the append counter is reset, the kernel is dispatched and the appended count is
 * copied into the draw arguments before an indirect instanced draw. Inspector flags trigger a
 * rebake, a height regeneration or a parameter refresh at runtime.
 */
using UnityEngine;

public class RainFallables : MonoBehaviour {
    [Header("Referneces")]
    public Material rainFallableMaterial;
    public ComputeShader logicAndCullComputeShader;
    public Mesh fallableMesh;

    [Space]
    public Texture2D ditherTexture;
    public Texture2D windTexture;

    public float gravitySpeed;

    [Space]
    public Vector2 threeDCullBounds;

    [Space]
    public float ditherSize;

    [Space]
    public float windSpeed;
    public float windSize;
    public float windAmount;

    //These have to 'line up' with the terrains transform
    [Header("Baking")]
    public Vector3 textureOffset;
    public float textureSideLength;
    public int textureResolution;

    /// <summary>
    /// GPU layout of one particle, 28 bytes (12 + 12 + 4), which must match the stride given to
    /// fallablesBuffer; random is drawn once in [0, 1] at bake time.
    /// </summary>
    private struct rainFallable {
        public Vector3 pos;
        public Vector3 vel;
        public float random;

        public rainFallable(Vector3 pos) {
            this.pos = pos;
            vel = Vector3.zero;
            random = Random.Range(0f, 1f);
        }
    }

    [Space]
    public Texture2D heightTexture;
    /// <summary>
    /// CPU copy of the baked heights, one Color per texel in the order x + z * textureResolution;
    /// only the red channel is read back.
    /// </summary>
    Color[] heightArray;

    private ComputeBuffer fallablesBuffer;
    private ComputeBuffer fallableIndexBuffer;
    private ComputeBuffer fallableArgumentsBuffer;

    [Header("Settings")]
    public int rainFallableCount = 20000; //Most simple manual for starting count...
    public float heightCut = 4;

    /// <summary>
    /// Index count, instance count, then start index, base vertex and start instance, which stay 0.
    /// </summary>
    private uint[] arguments = new uint[5];

    /// <summary>
    /// Needs heightArray from GenerateHeightTexture, since each particle's start height is sampled
    /// from it; it clears update so Update bakes once per request.
    /// </summary>
    void BakerainFallables() {
        update = false;
        rainFallable[] rainFallables = new rainFallable[rainFallableCount];
        int tries = rainFallableCount * 2;
        for (int i = 0; i < rainFallableCount; i++) {
            // A random point in the baked square, then lifted between the ground there and 20,
            // e.g. ground -3 with textureOffset.y 0 gives y in [-3, 20].
            Vector3 rainFallablePos = textureOffset + new Vector3(Random.Range(0f, textureSideLength), 0, Random.Range(0f, textureSideLength));
            float groundHeight = GetHeightAtPosition(rainFallablePos);
            rainFallables[i] = new rainFallable(rainFallablePos + Vector3.up * Random.Range(groundHeight, 20f));
            tries--;
            if (tries <= 0) {
                Debug.Log("AAA"); return;
            }
        }

        if (test1) {
            foreach (rainFallable drop in rainFallables) {
                Debug.DrawRay(drop.pos, Vector3.up, Color.white, 10f);
            }
        }

        Debug.Log("Working with a total of " + rainFallables.Length + " rain fallable objects");

        //Initalizes our buffers needed for the culling shader

        ReleaseBuffers();

        // Buffers from an earlier bake are released just above, so a rebake does not leak GPU
        // memory; the append buffer holds at most one index per particle.
        fallableIndexBuffer = new ComputeBuffer(rainFallables.Length, sizeof(uint), ComputeBufferType.Append);
        fallableArgumentsBuffer = new ComputeBuffer(1, arguments.Length * sizeof(uint), ComputeBufferType.IndirectArguments);
        fallablesBuffer = new ComputeBuffer(rainFallables.Length, 4 * 3 + 4 * 3 + 4 * 1);

        fallableIndexBuffer.SetCounterValue(0);
        fallablesBuffer.SetData(rainFallables);

        arguments[0] = fallableMesh != null ? fallableMesh.GetIndexCount(0) : 0;
        // Initial instance count only; each frame CopyCount overwrites it with the number of
        // indexes the kernel appended.
        arguments[1] = (uint)rainFallables.Length;

        fallableArgumentsBuffer.SetData(arguments);

        // The kernel and the material share the same particle and index buffers, so the draw reads
        // what kernel 0 wrote.
        logicAndCullComputeShader.SetBuffer(0, "fallables", fallablesBuffer);
        logicAndCullComputeShader.SetBuffer(0, "outputIndexes", fallableIndexBuffer);

        rainFallableMaterial.SetBuffer("fallables", fallablesBuffer);
        rainFallableMaterial.SetBuffer("fallableIndexes", fallableIndexBuffer);

        UpdateCuller();
    }

    /// <summary>
    /// Copies inspector values and textures to kernel 0 and the material; later changes reach the
    /// GPU only when this runs again.
    /// </summary>
    void UpdateCuller() {
        //Parameters
        logicAndCullComputeShader.SetTexture(0, "heightMap", heightTexture);
        logicAndCullComputeShader.SetFloat("gravitySpeed", gravitySpeed);
        logicAndCullComputeShader.SetFloat("heightCull", heightCut);
        // The buffers are sized from rainFallableCount only when baked, so a changed count needs a
        // rebake to match them.
        logicAndCullComputeShader.SetInt("maxFallableIndex", rainFallableCount);
        // The kernel and the material get the same offset, side length and resolution, so both map
        // world positions onto the same heightmap.
        logicAndCullComputeShader.SetVector("texToPosOffset", textureOffset);
        logicAndCullComputeShader.SetFloat("texToPosSideLength", textureSideLength);
        logicAndCullComputeShader.SetFloat("texToPosReso", textureResolution);

        //Parameters
        rainFallableMaterial.SetVector("texToPosOffset", textureOffset);
        rainFallableMaterial.SetFloat("texToPosSideLength", textureSideLength);
        rainFallableMaterial.SetFloat("texToPosReso", textureResolution);
        rainFallableMaterial.SetTexture("_HeightMap", heightTexture);

        //Parameters
        logicAndCullComputeShader.SetTexture(0, "ditherTex", ditherTexture);
        logicAndCullComputeShader.SetFloats("threeDCullDistanceBounds", new float[] {
            threeDCullBounds.x, threeDCullBounds.y,
        });
        logicAndCullComputeShader.SetInt("ditherTexSizeX", ditherTexture.width);
        logicAndCullComputeShader.SetFloat("ditherSize", ditherSize);

        rainFallableMaterial.SetFloat("t1", t1);
        rainFallableMaterial.SetFloat("t2", t2);
        rainFallableMaterial.SetFloat("t3", t3);

        logicAndCullComputeShader.SetTexture(0, "windMap", windTexture);
        logicAndCullComputeShader.SetFloat("windSpeed", windSpeed);
        logicAndCullComputeShader.SetFloat("windSize", windSize);
        logicAndCullComputeShader.SetFloat("windAmount", windAmount);
    }

    /// <summary>
    /// Rounds down, and any index outside the map falls back to 0, the first pixel's height.
    /// </summary>
    int PosToHeightMapIndex(Vector3 pos) {
        // E.g. offset (0,0,0), side 100, resolution 256 and pos (50, y, 25) give texel (128, 64)
        // and index 128 + 64 * 256 = 16512; y is scaled but never used.
        Vector3 texelPos = pos - textureOffset;
        texelPos = texelPos / textureSideLength * textureResolution;
        int texelIndex = Mathf.FloorToInt(texelPos.x) + Mathf.FloorToInt(texelPos.z) * textureResolution;
        if (texelIndex < 0 || texelIndex >= textureResolution * textureResolution) {
            return 0;
        }

        return texelIndex;
    }

    float GetHeightAtPosition(Vector3 pos) {
        int index = PosToHeightMapIndex(pos);
        // Inverts the (h / 10 + 1) / 2 encoding, e.g. r 0.75 gives (1.5 - 1) * 10 = 5, so heights
        // span -10 to 10.
        return (heightArray[index].r * 2f - 1f) * 10; //Heights are designed to go fromm -0 to 1, then be expanded. Textures dont support a whole lot  of data, so we rely on this.
    }
    public float t1 = 1;
    public float t3 = 1;

    //Bakes height array + texture - Run this before baking our splatmaps so its very important thats run first.
    void GenerateHeightTexture() {
        // Must run before BakerainFallables. Each texel samples the terrain at its corner,
        // texelSize apart, e.g. side 100 at resolution 256 spaces samples about 0.39 apart.
        genHeight = false;
        heightArray = new Color[textureResolution * textureResolution];
        float texelSize = textureSideLength / textureResolution;

        for (int z = 0; z < textureResolution; z++) {
            for (int x = 0; x < textureResolution; x++) {
                int index = x + z * textureResolution;
                //Step 1 - RayCast from this position
                //Step 2 - Find hit
                float height = GetHeightAtCoord(textureOffset + ((Vector3.forward * z + Vector3.right * x) * texelSize));
                // E.g. height 5 becomes (0.5 + 1) / 2 = 0.75.
                float remapped = (height / 10 + 1) / 2;
                heightArray[index] = new Color(remapped, 0f, 0f, 1f);
                //Step 3 - Return the hit as a color
                if (test3) { heightArray[index] = height > heightCut ? Color.black : Color.white; }
            }
        }

        heightTexture = new Texture2D(textureResolution, textureResolution);
        heightTexture.SetPixels(heightArray);
        heightTexture.Apply();

        //Local function to get position
        float GetHeightAtCoord(Vector3 coord) {
            // Casts down from 100 above the sample with no length limit and clamps hits to
            // -10..10; a miss counts as -10, which encodes to 0.
            if (Physics.Raycast(coord + Vector3.up * 100, -Vector3.up, out RaycastHit hit, float.PositiveInfinity)) {
                return Mathf.Clamp(hit.point.y, -10, 10);
            }
            return -10;
        }
    }

    void SetCameraFrustrum() {
        Camera cam = Camera.main; //Always run from the main camera :D !
        // Adding or subtracting row 0 or row 1 of the view-projection from row 3 gives the left,
        // right, bottom and top plane normals; the planes' distance terms are not sent.
        var viewProj = cam.projectionMatrix * cam.worldToCameraMatrix;
        Vector3[] normals = new Vector3[4];
        float[] normalsFloats = new float[12];

        Vector3 normal;
        normal.x = viewProj.m30 + viewProj.m00;
        normal.y = viewProj.m31 + viewProj.m01;
        normal.z = viewProj.m32 + viewProj.m02;
        normals[0] = normal;
        normal.x = viewProj.m30 - viewProj.m00;
        normal.y = viewProj.m31 - viewProj.m01;
        normal.z = viewProj.m32 - viewProj.m02;
        normals[1] = normal;
        normal.x = viewProj.m30 + viewProj.m10;
        normal.y = viewProj.m31 + viewProj.m11;
        normal.z = viewProj.m32 + viewProj.m12;
        normals[2] = normal;
        normal.x = viewProj.m30 - viewProj.m10;
        normal.y = viewProj.m31 - viewProj.m11;
        normal.z = viewProj.m32 - viewProj.m12;
        normals[3] = normal;

        // Packs all x first, then all y, then all z, e.g. normalsFloats[5] is normals[1].y.
        for (int i = 0; i < 4; i++) {
            normalsFloats[i] = normals[i].x;
            normalsFloats[i + 4] = normals[i].y;
            normalsFloats[i + 8] = normals[i].z;
        }

        logicAndCullComputeShader.SetFloats("cameraPos", new float[3] { cam.transform.position.x, cam.transform.position.y, cam.transform.position.z });
        logicAndCullComputeShader.SetFloats("cameraFrustumNormals", normalsFloats);
    }

    void RunrainFallables() {
        SetCameraFrustrum();
        logicAndCullComputeShader.SetFloats("time", new float[2] { Time.time, Time.deltaTime });
        // Resetting the counter each frame leaves only this frame's indexes in the append buffer.
        fallableIndexBuffer.SetCounterValue(0);
        // One group per 1024 particles, rounded up: 20000 gives ceil(19.53) = 20 groups.
        logicAndCullComputeShader.Dispatch(0, Mathf.CeilToInt(rainFallableCount / 1024f), 1, 1); //1024 per thread

        // Writes the append counter to byte offset 4, args[1], so the draw instances exactly the
        // indexes appended this frame.
        ComputeBuffer.CopyCount(fallableIndexBuffer, fallableArgumentsBuffer, 4);
        Graphics.DrawMeshInstancedIndirect(fallableMesh, 0, rainFallableMaterial, new Bounds(Vector3.zero, new Vector3(1000f, 1000f, 1000f)), fallableArgumentsBuffer);
    }

    void Start() {
        GenerateHeightTexture();
        BakerainFallables();
        currentlyUpdating = false;
    }

    [Header("Testing")]
    public bool update;
    public bool updateValues;
    public bool genHeight;

    [Space] public bool test1;
    public bool test2, test3;
    public float t2;
    /// <summary>
    /// Update does nothing while this is true; Start clears it after the first bake, so the buffers
    /// exist before RunrainFallables uses them.
    /// </summary>
    bool currentlyUpdating = true;

    void Update() {
        if (currentlyUpdating) return;
        if (update) BakerainFallables();
        // The old texture is destroyed before a new one replaces it, and UpdateCuller rebinds the
        // new object.
        if (genHeight) { Destroy(heightTexture); GenerateHeightTexture(); UpdateCuller(); }
        if (updateValues) UpdateCuller();
        RunrainFallables();

        //The walls of our height culling
        if (test2) {
            // Debug view of the baked square: two sides, both diagonals and a 10-unit ray up from
            // textureOffset.
            Vector3 origin = textureOffset;
            Vector3 farCorner = textureOffset + Vector3.right * textureSideLength + Vector3.forward * textureSideLength;
            Vector3 forwardCorner = textureOffset + Vector3.forward * textureSideLength;
            Vector3 rightCorner = textureOffset + Vector3.right * textureSideLength;
            Debug.DrawLine(origin, farCorner, Color.red);
            Debug.DrawLine(farCorner, forwardCorner, Color.red);
            Debug.DrawLine(rightCorner, origin, Color.red);
            Debug.DrawLine(forwardCorner, rightCorner, Color.red);

            Debug.DrawRay(origin, Vector3.up * 10, Color.red);
        }
    }

    void OnDestroy() {
        ReleaseBuffers();
    }

    void ReleaseBuffers() {
        if (fallablesBuffer != null) fallablesBuffer.Release();
        if (fallableIndexBuffer != null) fallableIndexBuffer.Release();
        if (fallableArgumentsBuffer != null) fallableArgumentsBuffer.Release();
    }

    void OnGUI() {
        if (test2) {
            // OnGUI runs for several events per frame, and drawing only on Repaint shows the
            // heightmap once, at 500 by 500 in the top-left.
            if (Event.current.type.Equals(EventType.Repaint) && heightTexture != null) {
                Graphics.DrawTexture(new Rect(0, 0, 500, 500), heightTexture);
            }
        }
    }
}
