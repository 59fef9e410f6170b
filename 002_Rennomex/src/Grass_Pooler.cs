/*
 * Shows grass as pooled GameObjects, loading only the grid cells that were reported as visible in
 * the current frame. Setup buckets every stored point into a cell keyed by its rounded x and z.
 * Callers report positions through UpdateGrassAtPosition, which queues cells; Update then loads
 * newly reported cells from the pool and unloads those that were not reported again. The two
 * queues and each cell's status are shared between UpdateGrassAtPosition and Update, and work per
 * frame is capped by maxOperationsPerFrame.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Grass_Pooler : MonoBehaviour
{
    /// <summary>
    /// Read by the pool's factory and by RenderFindVisible, so Awake must run before either uses
    /// it.
    /// </summary>
    public static Grass_Pooler instance;

    public float cellSize = 2;
    public GameObject grassPrefab;
    public int maxGrassCount = 1000;
    public float grassLoadDist;

    [Header("all data here")]
    public GrassPositionScriptableObject data;

    [Space]
    public int loadedGrassCount;
    /// <summary>
    /// The rotation is fixed when the object is created, so a cell looks the same every time it
    /// reloads.
    /// </summary>
    public class GrassObject
    {
        public GameObject pooledObject;
        public Vector3 position;
        public Quaternion rotation;
        public GrassObject(Vector3 pos)
        {
            position = pos;
            rotation = Quaternion.Euler(-90, Random.Range(45f, 90f), 0);
        }
    }
    public class GrassCell
    {
        public List<GrassObject> list;
        /// <summary>
        /// 0 means not loaded, 1 means loaded, and 2 means loaded and reported again since the last
        /// Update.
        /// </summary>
        public int status;
        public GrassCell(GrassObject grassObject)
        {
            list = new List<GrassObject>() { grassObject };
            status = 0;
        }
        public void LoadIn(FastObjectPool<GameObject> pool)
        {
            list.ForEach(g =>
            {
                g.pooledObject = pool.TakeFromPool();
                g.pooledObject.transform.position = g.position;
                g.pooledObject.transform.rotation = g.rotation;
            });
        }
        public void LoadOut(FastObjectPool<GameObject> pool)
        {
            list.ForEach(g =>
            {
                pool.PutBackToPool(g.pooledObject);
                g.pooledObject = null;
            });
        }
    }

    Dictionary<Vector2, GrassCell> grassStorage = new Dictionary<Vector2, GrassCell>();
    /// <summary>
    /// The lambdas create instances of grassPrefab parked at (100,100,100) under this object,
    /// activate them, deactivate them and destroy them.
    /// </summary>
    FastObjectPool<GameObject> grassPool = new FastObjectPool<GameObject>(() => Instantiate(instance.grassPrefab, Vector3.one * 100f, Quaternion.Euler(-90, Random.Range(45f, 90f), 0), instance.transform), x => x.SetActive(true), x => x.SetActive(false), x => Destroy(x));

    /// <summary>
    /// updatables holds keys reported this frame and may contain repeats; activatables holds keys
    /// that Update loaded or kept.
    /// </summary>
    Queue<Vector2> updatables = new Queue<Vector2>();
    Queue<Vector2> activatables = new Queue<Vector2>();

    private int currentOperationCount;
    public int maxOperationsPerFrame = 100;
    private void Awake()
    {
        instance = this;
    }
    Vector2 Flatten(Vector3 position)
    {
        return new Vector2(position.x, position.z);
    }

    /// <summary>
    /// % keeps the sign of the dividend: with cellSize 2, x = 3.5 gives 2, −3.5 gives −2, and any x
    /// between −2 and 2 gives 0.
    /// </summary>
    Vector2 GetKey(Vector3 pos)
    {
        return new Vector2(pos.x - pos.x % cellSize, pos.z - pos.z % cellSize);
    }
    void AddGrassObject(GrassObject grassObject)
    {
        Vector2 key = GetKey(grassObject.position);
        if (grassStorage.ContainsKey(key))
        {
            grassStorage[key].list.Add(grassObject);
        }
        else
        {
            grassStorage.Add(key, new GrassCell(grassObject));
        }
    }
    public void Setup()
    {
        Debug.Log("Setting up grass (...bc thats totally something that needs to be done...) (Grass object count: " + data.points.Count + ")");
        grassPool.PrewarmPool(1000);
        data.points.ForEach(x => AddGrassObject(new GrassObject(x)));
    }

    public void Start()
    {
        Setup();
    }

    /// <summary>
    /// Positions with no stored grass are ignored; moving a cell from status 1 to 2 keeps Update
    /// from unloading it.
    /// </summary>
    public void UpdateGrassAtPosition(Vector3 pos)
    {
        Vector2 key = GetKey(pos);
        if (grassStorage.ContainsKey(key))
        {
            if (grassStorage[key].status == 1)
            {
                grassStorage[key].status = 2;
            }
            updatables.Enqueue(key);
        }
    }

    public void Update()
    {
        loadedGrassCount = 0;
        currentOperationCount = 0;

        // Cells not re-marked since the last frame are unloaded here.
        for (int i = 0, count = activatables.Count; i < count; i++)
        {
            GrassCell temporaryCell = grassStorage[activatables.Dequeue()];
            if (temporaryCell.status == 1)
            {
                temporaryCell.LoadOut(grassPool);
                temporaryCell.status = 0;
                currentOperationCount++;
                if (currentOperationCount > maxOperationsPerFrame)
                {
                    // Returning leaves the rest of both queues for the next frame.
                    return;
                }
            }
        }

        for (int i = 0, count = updatables.Count; i < count; i++)
        {
            // This counts queue entries, not distinct cells.
            loadedGrassCount++;
            Vector2 key = updatables.Dequeue();
            GrassCell cell = grassStorage[key];
            if (cell.status == 0)
            {
                cell.LoadIn(grassPool);
                currentOperationCount++;
            }

            // A key reported twice is enqueued twice; on the next pass the first copy unloads the
            // cell and the second finds status 0 and skips it.
            activatables.Enqueue(key);
            cell.status = 1;
            if (currentOperationCount > maxOperationsPerFrame)
            {
                return;
            }
        }
    }
}
