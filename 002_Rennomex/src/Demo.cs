using System.Collections.Generic;
using UnityEngine;

public class Demo : MonoBehaviour {
    [Header("Mode")]
    public int sideCount;
    [System.Serializable]
    public enum Mode {
        Standard,
        Unitys_GPU_Instancing,
        Manual_GPU_Instancing
    }

    public Mode mode = Mode.Standard;

    public bool update = false;

    [Header("Settings")]
    public GameObject objectA;
    public GameObject objectB;

    public Mesh meshC;
    public Material materialC;

    private ComputeBuffer objectsBuffer;
    private ComputeBuffer argumentsBuffer;

    List<GameObject> deleteables = new List<GameObject>();

    void Update() {
        // Refresh runs once per request because it resets the flag itself.
        if (update == true) Refresh();

        if (mode == Mode.Manual_GPU_Instancing && argumentsBuffer != null) {
            // Draws every frame from the buffers built in Refresh, once there are any; the large
            // bounds keep the batch from being culled as a whole.
            Graphics.DrawMeshInstancedIndirect(meshC, 0, materialC, new Bounds(Vector3.zero, new Vector3(1000, 1000, 1000)), argumentsBuffer);
        }
    }

    void OnDestroy() {
        if (objectsBuffer != null) objectsBuffer.Release();
        if (argumentsBuffer != null) argumentsBuffer.Release();
    }

    private void Refresh() {
        update = false;

        deleteables.ForEach((x) => { Destroy(x); }); deleteables.Clear(); //Clear all the deleteables

        if (mode == Mode.Standard) {
            for (int x = 0; x < sideCount; x++) {
                for (int y = 0; y < sideCount; y++) {
                    deleteables.Add(Instantiate(objectA, new Vector3(x, 0, y), Quaternion.identity));
                }
            }
        } else if (mode == Mode.Unitys_GPU_Instancing) {
            for (int x = 0; x < sideCount; x++) {
                for (int y = 0; y < sideCount; y++) {
                    deleteables.Add(Instantiate(objectB, new Vector3(x, 0, y), Quaternion.identity));
                }
            }
        } else if (mode == Mode.Manual_GPU_Instancing) {
            // Buffers are released before being rebuilt so GPU memory is not leaked on each
            // refresh.
            if (objectsBuffer != null) objectsBuffer.Release();
            if (argumentsBuffer != null) argumentsBuffer.Release();

            // Slots: index count, instance count, start index, base vertex, start instance; the
            // last three stay zero.
            uint[] args = new uint[5]; //Unity indirect rendering expects 5 attributes for each CB.
                                       //Actualy they expect 5 attributes per, but we only have 1 buffer.
            objectsBuffer = new ComputeBuffer(sideCount * sideCount, 3 * 4); //Compute Buffer 1.
            argumentsBuffer = new ComputeBuffer(1, args.Length * sizeof(uint), ComputeBufferType.IndirectArguments); //1 buffer, 1 element in it, and how many bytes each element is.

            Vector3[] positions = new Vector3[sideCount * sideCount]; //Our X,Y,Z positions

            for (int x = 0; x < sideCount; x++) {
                for (int y = 0; y < sideCount; y++) {
                    // Index x + y * sideCount; example: sideCount 10, x 3, y 2 gives 23.
                    positions[x + (y * sideCount)] = new Vector3(x, 0, y); //Arbitary
                }
            }

            args[0] = meshC != null ? meshC.GetIndexCount(0) : 0;
            args[1] = (uint)(sideCount * sideCount); //How many instances
            argumentsBuffer.SetData(args);
            objectsBuffer.SetData(positions);

            //Set material to the buffer so the Shdaer can read it. Done directly by the comptuer buffer class
            materialC.SetBuffer("positions", objectsBuffer);

        }
    }
}
