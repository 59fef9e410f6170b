/*
 * Renders grass blades from a stored list of points with GPU instancing, and can cull them on the
 * GPU first. UpdateMainBuffers gives each point a random rotation, size and colour blend, uploads
 * them to grassBuffer, binds that buffer to culling kernel 0 and to both materials, and fills the
 * indirect draw arguments. BakeCells sorts blade indexes into square tiles, packs each tile into
 * 512-slot cells and binds those cells to kernel 1 and to convertArrayShader. Each frame Run calls
 * UpdateCullBuffer, which fills the append buffer workBuffer and copies its count into the draw
 * arguments, and then issues one indirect draw. Setup must create the argument buffers first, then
 * call UpdateMainBuffers and then BakeCells; startupDone keeps Run idle until that is done, and
 * OnDisable releases every buffer.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class GrassLoader : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake, so it points at the most recently awakened loader.
    /// </summary>
    public static GrassLoader instance;

    [Header("Requiered variables")]
    public Mesh grassMesh;
    public Mesh boxMesh;
    public Material instancedGrassMaterial;
    public Material instancedConsumeGrassMaterial;
    /// <summary>
    /// Its points list supplies every blade position, and its count becomes elementCount.
    /// </summary>
    public GrassPositionScriptableObject grassStorage;
    /// <summary>
    /// Kernel 0 is dispatched per blade and kernel 1 per cell; both receive the dither texture.
    /// </summary>
    public ComputeShader cullShader;
    public ComputeShader convertArrayShader;

    [Header("Tilemap (Occlusion culling)")]
    public Vector3 bottomLeftCorner;

    [Header("3D culling")]
    public Vector2 distanceBounds;
    public Texture2D ditherTexture;
    public float ditherSize;

    [Header("Manual controls")]
    public bool update = false;
    public bool updateData = false;
    public bool bakeCells = false;
    public bool bakeOcclusion = false;

    [Header("Testing")]
    public bool debugTilemap1;
    public bool debugTilemap2;
    public bool debugTilemap3;
    public bool debugTilemap4;
    public bool showTilemap;
    [Space]
    public bool doCells;
    public bool doCulling;
    public bool doOcclusionCulling;

    //Rendering variables
    private ComputeBuffer grassBuffer;
    /// <summary>
    /// argumentsBuffer gets its instance count overwritten each frame by the appended count, while
    /// allArgumentsBuffer keeps elementCount for drawing every blade unculled.
    /// </summary>
    private ComputeBuffer argumentsBuffer;
    private ComputeBuffer allArgumentsBuffer;
    /// <summary>
    /// Append buffer of uint indexes that is reset each frame and read by the consume material.
    /// </summary>
    private ComputeBuffer workBuffer;

    //cells variables
    private ComputeBuffer grassCellBuffer;
    /// <summary>
    /// cellWorkBuffer collects appended cell indexes; convertSizeBuffer holds the thread-group
    /// counts for the indirect convert dispatch.
    /// </summary>
    private ComputeBuffer cellWorkBuffer;
    private ComputeBuffer convertSizeBuffer;

    private int elementCount;

    private int cellCount;

    /// <summary>
    /// Cleared while UpdateMainBuffers rebuilds the buffers, so Run skips frames until the rebuild
    /// finishes.
    /// </summary>
    private bool startupDone = false;

    //Instance data structs
    struct grassElement
    {
        public Vector3 position;
        public float rotation;
        public float size, colorBlend;
        public grassElement(Vector3 position, float rotation, float size, float colorBlend)
        {
            this.position = position;
            this.rotation = rotation;
            this.size = size;
            this.colorBlend = colorBlend;
        }
    };
    /// <summary>
    /// Holds exactly 512 blade indexes once BakeCells fills it; the copy constructor makes a deep
    /// copy of the array.
    /// </summary>
    struct grassCell
    {
        public uint[] grassElementIndexes;
        public grassCell(uint[] grassElementIndexes)
        {
            this.grassElementIndexes = grassElementIndexes;
        }
        public grassCell(grassCell other)
        {
            grassElementIndexes = new uint[other.grassElementIndexes.Length];

            for (int i = 0; i < other.grassElementIndexes.Length; i++)
            {
                grassElementIndexes[i] = other.grassElementIndexes[i];
            }
        }
    };
    struct grassOcclusionCell
    {
        public uint grassCellIndex;
        public uint[] visibleCellIndexes;
        public grassOcclusionCell(uint grassCellIndex, uint[] visibleCellIndexes)
        {
            this.grassCellIndex = grassCellIndex;
            this.visibleCellIndexes = visibleCellIndexes;
        }
    }

    //Instance data
    private grassElement[] grassElements;

    //Cache variables
    private Camera cam;

    private void Awake()
    {
        instance = this;
    }
    /// <summary>
    /// Rebuilds the cell data from grassElements, so it must run after UpdateMainBuffers; it
    /// creates the blade data itself if none exists yet.
    /// </summary>
    public void BakeCells()
    {
        if (grassElements == null)
        {
            UpdateMainBuffers();
        }

        bakeCells = false;

        //Generate cells
        Dictionary<int, List<int>> grassTilemap = new Dictionary<int, List<int>>();

        // With totalLength 100 and cellSideLengh 1 this gives 100 tiles per side, for 10,000
        // tiles.
        int worldTileCount = Mathf.CeilToInt(totalLength / cellSideLengh);

        for (int i = 0; i < worldTileCount; i++)
        {
            for (int j = 0; j < worldTileCount; j++)
            {
                // Uses the same key formula as GetTileIndex, so every index it can return already
                // exists; without pre-filling, the Add below would throw on a missing key.
                grassTilemap.Add(i + j * worldTileCount, new List<int>());
            }
        }

        for (int i = 0; i < elementCount; i++)
        {
            // Blades outside the square map to tile 0.
            grassTilemap[GetTileIndex(grassElements[i].position)].Add(i);
        }

        // The debug blocks draw lines that last 100 seconds from blades to tile centres, each
        // stage raised higher and drawn in its own colour.
        if (debugTilemap1)
        {
            for (int x = 0; x < worldTileCount; x++)
            {
                for (int y = 0; y < worldTileCount; y++)
                {
                    Vector3 pos = bottomLeftCorner + (x * Vector3.forward + y * Vector3.right) * cellSideLengh + Vector3.one * cellSideLengh / 2f;
                    int tileIndex = GetTileIndex(pos);
                    if (grassTilemap.ContainsKey(tileIndex))
                    {
                        foreach (int grassElementIndex in grassTilemap[tileIndex])
                        {
                            Debug.DrawLine(grassElements[grassElementIndex].position + Vector3.right * 0.2f, pos, Color.green, 100f);
                        }
                    }
                }
            }
        }

        // Keys are collected first because a Dictionary cannot be modified while it is being
        // enumerated.
        Queue<int> removalQueue = new Queue<int>();
        foreach (KeyValuePair<int, List<int>> item in grassTilemap)
        {
            if (item.Value.Count == 0)
            {
                removalQueue.Enqueue(item.Key);
            }
        }

        foreach (int i in removalQueue)
        {
            grassTilemap.Remove(i);
        }

        if (debugTilemap2)
        {
            for (int x = 0; x < worldTileCount; x++)
            {
                for (int y = 0; y < worldTileCount; y++)
                {
                    Vector3 pos = bottomLeftCorner + (x * Vector3.forward + y * Vector3.right) * cellSideLengh + Vector3.one * cellSideLengh / 2f + Vector3.up;
                    int tileIndex = GetTileIndex(pos);
                    if (grassTilemap.ContainsKey(tileIndex))
                    {
                        foreach (int grassElementIndex in grassTilemap[tileIndex])
                        {
                            Debug.DrawLine(grassElements[grassElementIndex].position + Vector3.right * 0.2f, pos, Color.magenta, 100f);
                            Debug.DrawRay(pos, Vector3.up, Color.magenta, 100f);
                        }
                    }
                }
            }
        }

        //Segregate the lists into grassCells with a maximum count of 512
        List<grassCell> grassCells = new List<grassCell>();
        // Maps each tile key to the positions in grassCells of the cells made from that tile.
        Dictionary<int, List<int>> tileSegregatedCells = new Dictionary<int, List<int>>();
        foreach (KeyValuePair<int, List<int>> item in grassTilemap)
        {
            List<int> tileIndexes = new List<int>();

            List<int> tileConvertibleToCells = item.Value;
            int currentCount = tileConvertibleToCells.Count;

            // A tile with 1100 blades produces three cells: 512, 512, and 76 real indexes followed
            // by 436 filler slots.
            while (currentCount > 0)
            {
                uint[] cellSlots = new uint[512];

                for (int i = 0; i < cellSlots.Length; i++)
                {
                    if (tileConvertibleToCells.Count > 0)
                    {
                        // Takes indexes from the front of the list, so each tile's list is empty
                        // once it has been packed.
                        cellSlots[i] = (uint)tileConvertibleToCells[0];//Get the first element in the list
                        tileConvertibleToCells.RemoveAt(0);
                        currentCount--;
                    }
                    else
                    {
                        // Slots left over in a tile's last cell are filled with 0.
                        cellSlots[i] = 0;
                    }
                }

                grassCells.Add(new grassCell(cellSlots));
                tileIndexes.Add(grassCells.Count - 1);
            }

            tileSegregatedCells.Add(item.Key, tileIndexes);
        }

        // Draws each cell's blades and a blue line from their average position.
        if (debugTilemap3)
        {
            for (int x = 0; x < worldTileCount; x++)
            {
                for (int y = 0; y < worldTileCount; y++)
                {
                    Vector3 pos = bottomLeftCorner + (x * Vector3.forward + y * Vector3.right) * cellSideLengh + Vector3.one * cellSideLengh / 2f + Vector3.up * 2;
                    int tileIndex = GetTileIndex(pos);
                    if (tileSegregatedCells.ContainsKey(tileIndex))
                    {
                        foreach (int cellIndex in tileSegregatedCells[tileIndex])
                        {
                            grassCell cell = grassCells[cellIndex];
                            Vector3 averagePos = Vector3.zero;
                            float count = 0;
                            foreach (uint grassIndex in cell.grassElementIndexes)
                            {
                                if (grassIndex > 0)
                                {
                                    averagePos += grassElements[grassIndex].position;
                                    count++;
                                    Debug.DrawLine(grassElements[grassIndex].position, pos, Color.white, 100f);
                                }
                            }

                            Debug.DrawLine(averagePos / count, pos, Color.blue, 100f);
                        }
                    }
                }
            }
        }

        //Save all data, start by converting all of the tileindexes to cell indexes
        cellCount = grassCells.Count;
        // Flattens the cells so that cell i occupies slots i*512 to i*512+511; for example, cell
        // 2, slot 5 lands at 1029.
        uint[] bufferedOutData = new uint[cellCount * 512];
        for (int i = 0; i < cellCount; i++)
        {
            grassCell cell = grassCells[i];
            for (int j = 0; j < 512; j++)
            {
                bufferedOutData[j + i * 512] = cell.grassElementIndexes[j];
                if (debugTilemap4)
                {
                    Debug.DrawRay(grassElements[cell.grassElementIndexes[j]].position, Vector3.up, Color.magenta, 100);
                }
            }
        }

        //get the data in the GPU
        if (grassCellBuffer != null)
        {
            grassCellBuffer.Release();
        }

        if (cellWorkBuffer != null)
        {
            cellWorkBuffer.Release();
        }

        if (convertSizeBuffer != null)
        {
            convertSizeBuffer.Release();
        }

        // At least one element: a cellCount of 0 (no grass points) would request a zero-length
        // buffer, which Unity rejects.
        grassCellBuffer = new ComputeBuffer(Mathf.Max(cellCount, 1), sizeof(uint) * 512);
        cellWorkBuffer = new ComputeBuffer(Mathf.Max(cellCount, 1), sizeof(uint), ComputeBufferType.Append);
        // Three uints give the x, y and z thread-group counts for DispatchIndirect; y and z stay
        // 1, and x is overwritten every frame by CopyCount.
        convertSizeBuffer = new ComputeBuffer(1, sizeof(uint) * 3, ComputeBufferType.IndirectArguments);

        grassCellBuffer.SetData(bufferedOutData);
        cellWorkBuffer.SetCounterValue(0);
        convertSizeBuffer.SetData(new uint[3] { 1, 1, 1 });

        // Binds the current grassBuffer and workBuffer, so the binding goes stale whenever those
        // buffers are recreated; UpdateMainBuffers rebakes for that reason.
        cullShader.SetBuffer(1, "grassBuffer", grassBuffer);
        cullShader.SetBuffer(1, "grassCellBuffer", grassCellBuffer);
        cullShader.SetBuffer(1, "outCellIndexBuffer", cellWorkBuffer);
        convertArrayShader.SetBuffer(0, "grassCellBuffer", grassCellBuffer);
        convertArrayShader.SetBuffer(0, "outGrassBuffer", workBuffer);
        convertArrayShader.SetBuffer(0, "grassCellIndexBuffer", cellWorkBuffer);

        cullShader.SetInt("grassCellCount", cellCount);
        // The shader receives the cell side rounded up to an integer.
        cullShader.SetInt("grassCellSize", Mathf.CeilToInt(cellSideLengh));

        cullShader.SetVector("distanceBounts", distanceBounds);
        cullShader.SetTexture(0, "ditherTex", ditherTexture);
        cullShader.SetTexture(1, "ditherTex", ditherTexture);
        // ditherTexture must be assigned, because its width is read here.
        cullShader.SetFloat("ditherTexSizeX", ditherTexture.width);
        cullShader.SetFloat("ditherSize", ditherSize);

        Debug.Log("GRASS: Created " + cellCount.ToString() + " cells");
    }
    public void BakeOcclusionCells()
    {

    }
    /// <summary>
    /// The argument buffers are created first because UpdateMainBuffers writes into them, and
    /// BakeCells follows because it binds the buffers that UpdateMainBuffers creates.
    /// </summary>
    public void Setup()
    {
        cam = Camera.main;

        // One element of five uints (20 bytes) holds the arguments for DrawMeshInstancedIndirect.
        argumentsBuffer = new ComputeBuffer(1, arguments.Length * 4, ComputeBufferType.IndirectArguments);
        allArgumentsBuffer = new ComputeBuffer(1, arguments.Length * 4, ComputeBufferType.IndirectArguments);

        UpdateMainBuffers();
        BakeCells();
    }

    /// <summary>
    /// Logs workBuffer's append counter by copying it into a temporary buffer and reading it back;
    /// GetData waits for the GPU.
    /// </summary>
    void DebugWorkBufferCount()
    {
        ComputeBuffer temporaryBuffer = new ComputeBuffer(1, sizeof(uint), ComputeBufferType.IndirectArguments);
        uint[] temporaryContainer = new uint[1];
        ComputeBuffer.CopyCount(workBuffer, temporaryBuffer, 0);

        temporaryBuffer.GetData(temporaryContainer);
        string str = "";
        foreach (uint item in temporaryContainer)
        {
            str += " " + item.ToString();
        }
        Debug.Log(str);
        temporaryBuffer.Release();
    }
    /// <summary>
    /// Does the same for cellWorkBuffer, logging how many cell indexes were appended.
    /// </summary>
    void DebugWorkCellBufferCount()
    {
        ComputeBuffer temporaryBuffer = new ComputeBuffer(1, sizeof(uint), ComputeBufferType.IndirectArguments);
        uint[] temporaryContainer = new uint[1];
        ComputeBuffer.CopyCount(cellWorkBuffer, temporaryBuffer, 0);

        temporaryBuffer.GetData(temporaryContainer);
        string str = "";
        foreach (uint item in temporaryContainer)
        {
            str += " " + item.ToString();
        }
        Debug.Log(str);
        temporaryBuffer.Release();
    }

    /// <summary>
    /// Culling has to run before the draw, because the draw reads the instance count that
    /// UpdateCullBuffer copies into argumentsBuffer.
    /// </summary>
    public void Run()
    {
        if (!startupDone)
        {
            return;
        }

        if (update)
        {
            UpdateMainBuffers();
        }

        if (bakeCells)
        {
            BakeCells();
        }

        if (doCulling)
        {
            UpdateCullBuffer();
        }

        if (isOn)
        {
            // The fixed 1000-unit box centred at the origin is the only bounds Unity checks for
            // the whole batch; with culling on, the consume material draws only the indexes in
            // workBuffer.
            Graphics.DrawMeshInstancedIndirect(grassMesh, 0, doCulling ? instancedConsumeGrassMaterial : instancedGrassMaterial, new Bounds(Vector3.zero, new Vector3(1000, 1000, 1000)), doCulling ? argumentsBuffer : allArgumentsBuffer);
        }

        //TESTING
        if (showTilemap)
        {
            // Marks each tile corner with a ray that lasts one frame.
            int worldTileCount = Mathf.CeilToInt(totalLength / cellSideLengh);
            for (int x = 0; x < worldTileCount; x++)
            {
                for (int y = 0; y < worldTileCount; y++)
                {
                    Debug.DrawRay(bottomLeftCorner + (x * Vector3.forward + y * Vector3.right) * cellSideLengh, Vector3.up * 5, Color.blue);
                }
            }
        }
    }

    /// <summary>
    /// Sends the camera data to the cull shader, resets both append counters, dispatches the chosen
    /// kernel, and writes the resulting count into the draw arguments.
    /// </summary>
    void UpdateCullBuffer()
    {
        //Culling data
        Camera mainCamera = Camera.main;

        // Uses the plane-extraction method on the view-projection matrix: row 3 plus or minus row
        // 0 gives the two x planes, and row 3 plus or minus row 1 the two y planes. Only the
        // unnormalised xyz part is kept, and near and far planes are not taken.
        Matrix4x4 viewProj = mainCamera.projectionMatrix * mainCamera.worldToCameraMatrix;
        Vector3[] planeNormals = new Vector3[4];

        float[] outNormals = new float[12];

        //left
        Vector3 normal;
        normal.x = viewProj.m30 + viewProj.m00;
        normal.y = viewProj.m31 + viewProj.m01;
        normal.z = viewProj.m32 + viewProj.m02;
        planeNormals[0] = normal;
        //right
        normal.x = viewProj.m30 - viewProj.m00;
        normal.y = viewProj.m31 - viewProj.m01;
        normal.z = viewProj.m32 - viewProj.m02;
        planeNormals[1] = normal;
        //up
        normal.x = viewProj.m30 + viewProj.m10;
        normal.y = viewProj.m31 + viewProj.m11;
        normal.z = viewProj.m32 + viewProj.m12;
        planeNormals[2] = normal;
        //down
        normal.x = viewProj.m30 - viewProj.m10;
        normal.y = viewProj.m31 - viewProj.m11;
        normal.z = viewProj.m32 - viewProj.m12;
        planeNormals[3] = normal;

        // Packs the normals component by component: indices 0–3 hold x, 4–7 hold y and 8–11 hold
        // z; plane 2's z lands at 10.
        for (int i = 0; i < 4; ++i)
        {
            outNormals[i] = planeNormals[i].x;
            outNormals[i + 4] = planeNormals[i].y;
            outNormals[i + 8] = planeNormals[i].z;
        }

        cullShader.SetFloats("cameraPos", new float[] { mainCamera.transform.position.x, mainCamera.transform.position.y, mainCamera.transform.position.z });
        cullShader.SetInt("doOcclusion", doOcclusionCulling ? 1 : 0);
        cullShader.SetFloats("cameraFrustumNormals", outNormals);

        // Append counters persist between dispatches, so they are zeroed to keep earlier frames
        // from piling up.
        if (cellWorkBuffer != null)
        {
            cellWorkBuffer.SetCounterValue(0);
        }
        workBuffer.SetCounterValue(0);

        if (doCells && cellCount > 0 && cellWorkBuffer != null)
        {
            // For 130 cells this gives 3 groups of 64.
            int threadGroupsX = Mathf.CeilToInt(cellCount / 64f);
            cullShader.Dispatch(1, threadGroupsX, 1, 1);
            // Writes the appended cell count into the first uint, so 17 visible cells dispatch
            // (17, 1, 1) groups of the convert kernel.
            ComputeBuffer.CopyCount(cellWorkBuffer, convertSizeBuffer, 0);//Setup buffer size for buffer conver
            convertArrayShader.DispatchIndirect(0, convertSizeBuffer);
        }
        else
        {
            // For 50,000 blades this gives 49 groups.
            int threadGroupsX = Mathf.CeilToInt(elementCount / 1024f);
            cullShader.Dispatch(0, threadGroupsX, 1, 1);
        }
        // Byte offset 4 is arguments[1], the instance count, so the draw covers exactly the
        // indexes appended this frame.
        ComputeBuffer.CopyCount(workBuffer, argumentsBuffer, 4);
    }

    /// <summary>
    /// With bottomLeftCorner at the origin and cellSideLengh 1, the point (3.5, 0, 7.2) falls in
    /// tile 3 + 100 * 7 = 703.
    /// </summary>
    private int GetTileIndex(Vector3 pos)
    {
        int worldTileCount = Mathf.CeilToInt(totalLength / cellSideLengh);
        Vector3 correctedPos = pos - bottomLeftCorner;
        if (correctedPos.x < 0 || correctedPos.x >= totalLength || correctedPos.z < 0 || correctedPos.z >= totalLength)
        {
            return 0;
        }

        return Mathf.FloorToInt(correctedPos.x / cellSideLengh) + worldTileCount * (Mathf.FloorToInt(correctedPos.z / cellSideLengh));
    }

    /// <summary>
    /// Rebuilds all blade data and the main buffers from grassStorage, then rebinds everything that
    /// depends on them.
    /// </summary>
    void UpdateMainBuffers()
    {
        startupDone = false;
        update = false;
        elementCount = grassStorage.points.Count;

        if (workBuffer != null)
        {
            workBuffer.Release();
        }
        if (grassBuffer != null)
        {
            grassBuffer.Release();
        }
        // Like the cell buffers, these keep at least one element when there are no points.
        grassBuffer = new ComputeBuffer(Mathf.Max(elementCount, 1), 6 * sizeof(float));
        workBuffer = new ComputeBuffer(Mathf.Max(elementCount, 1), sizeof(uint), ComputeBufferType.Append);
        workBuffer.SetCounterValue(0);

        grassElements = new grassElement[elementCount];

        for (int i = 0; i < elementCount; i++)
        {
            // The random values are redrawn on every rebuild, so the blades change their look each
            // time: rotation 0–360, size 0.9–1, and colour blend 0–1.
            grassElements[i] = new grassElement(grassStorage.points[i], Random.Range(0f, 360f), Random.Range(0.9f, 1f), Random.Range(0f, 1f));
        }

        Debug.Log("GRASS: Working with a total of " + grassElements.Length.ToString() + " grass objects");

        grassBuffer.SetData(grassElements);

        // Orders the bounds, so (50, 20) becomes (20, 50).
        distanceBounds = new Vector2(Mathf.Min(distanceBounds.y, distanceBounds.x), Mathf.Max(distanceBounds.y, distanceBounds.x));

        cullShader.SetInt("grassCount", elementCount);
        cullShader.SetFloat("maxDistance", distanceBounds.y);
        cullShader.SetBuffer(0, "grassBuffer", grassBuffer);
        cullShader.SetBuffer(0, "outGrassBuffer", workBuffer);
        instancedConsumeGrassMaterial.SetBuffer("grassBuffer", grassBuffer);
        instancedConsumeGrassMaterial.SetBuffer("inGrassBuffer", workBuffer);
        instancedGrassMaterial.SetBuffer("grassBuffer", grassBuffer);
        // Both fade distances are pulled in by one cell side; bounds of (20, 50) with a side of 1
        // give 19 and 49.
        instancedGrassMaterial.SetFloat("fadeStartDist", distanceBounds.x - cellSideLengh);
        instancedGrassMaterial.SetFloat("fadeEndDist", distanceBounds.y - cellSideLengh);

        // Sets the index count of submesh 0 and the instance count elementCount; slots 2–4 stay 0.
        // Culling later overwrites slot 1 in argumentsBuffer only.
        arguments[0] = grassMesh != null ? grassMesh.GetIndexCount(0) : 0;
        arguments[1] = (uint)elementCount;
        argumentsBuffer.SetData(arguments);
        allArgumentsBuffer.SetData(arguments);

        // Baked cells index the old blades and are bound to the buffers released above.
        if (cellWorkBuffer != null)
        {
            BakeCells();
        }

        if (doCulling)
        {
            UpdateCullBuffer();
        }

        startupDone = true;
    }

    /// <summary>
    /// Releases all seven GPU buffers and sets each field to null, so OnEnable's Setup can rebuild
    /// them.
    /// </summary>
    private void OnDisable()
    {
        if (grassBuffer != null)
        {
            grassBuffer.Release();
        }
        grassBuffer = null;

        if (argumentsBuffer != null)
        {
            argumentsBuffer.Release();
        }
        argumentsBuffer = null;

        if (allArgumentsBuffer != null)
        {
            allArgumentsBuffer.Release();
        }
        allArgumentsBuffer = null;

        if (workBuffer != null)
        {
            workBuffer.Release();
        }
        workBuffer = null;

        if (grassCellBuffer != null)
        {
            grassCellBuffer.Release();
        }
        grassCellBuffer = null;

        if (cellWorkBuffer != null)
        {
            cellWorkBuffer.Release();
        }
        cellWorkBuffer = null;

        if (convertSizeBuffer != null)
        {
            convertSizeBuffer.Release();
        }
        convertSizeBuffer = null;
    }

    /// <summary>
    /// Builds again what OnDisable released; the first time, Start does it.
    /// </summary>
    private void OnEnable()
    {
        if (startupDone)
        {
            Setup();
        }
    }

    private void Start()
    {
        Setup();
    }
    private void Update()
    {
        Run();
    }

    /// <summary>
    /// Side length of one tile and of the whole square grid; GetTileIndex, BakeCells and the fade
    /// distances all read these.
    /// </summary>
    public float cellSideLengh = 1;
    public float totalLength = 100;
    /// <summary>
    /// The five indirect draw arguments: index count, instance count, start index, base vertex and
    /// start instance.
    /// </summary>
    private uint[] arguments = new uint[5];
    public bool isOn = true;
}
