/*
 * Keeps a single instance that owns a node graph stored in a data asset, builds per-task route
 * tables over it, and drives the dudes each frame. Route building runs as a coroutine: every
 * node's paths are cleared, each task floods outward from its start node, then seat nodes are
 * given encoded class-task ids and reverse routes. Each frame MainPoke queues a main-thread action
 * that copies timing values into statics, removes killed dudes, updates rendering and resets a
 * shared counter to -1. Worker chores then claim dude indices from that counter with
 * Interlocked.Increment and call DoTask for each one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using System.Threading;
public class Dude_Main : MonoBehaviour
{
    #region Classes
    /// <summary>
    /// One routing step toward a task: nextNode is the id (and list index) of the neighbour one
    /// step closer to it, and distance is the total walked from the task's start node.
    /// </summary>
    [Serializable]
    public class Path
    {
        public int task;
        public int nextNode;
        public float distance;
        public Path(int task, int nextNodeID, float distance) {
            this.task = task;
            nextNode = nextNodeID;
            this.distance = distance;
        }
    }
    /// <summary>
    /// Graph vertex whose id must equal its index in nodes, because neighbour ids and Path.nextNode
    /// are used directly as list indices.
    /// </summary>
    [Serializable]
    public class PathfindingNode
    {
        #region Variables
        public Vector3 pos;
        /// <summary>
        /// Heading in degrees, kept in [0, 360) by the constructor.
        /// </summary>
        public float rot;
        public float width;
        public int task;
        public int seatIndex;
        public bool isSeat{ get { return seatIndex>0; }}
        public string botAnim;
        public int id;
        public List<int> connectedNodes;
        private List<Path> _pathsList;
        private Dictionary<int, Path> _pathDictionary;
        /// <summary>
        /// Sideways vector scaled by width; rot 90 with width 2 gives (2, 0, 0), and forward at rot
        /// 90 gives (0, 0, 1).
        /// </summary>
        public Vector3 right{ get { return new Vector3(Mathf.Sin(rot * Mathf.Deg2Rad), 0, Mathf.Cos(rot * Mathf.Deg2Rad)) * width; }}
        public Vector3 forward{ get { return new Vector3(Mathf.Sin((rot-90) * Mathf.Deg2Rad), 0, Mathf.Cos((rot-90) * Mathf.Deg2Rad)); }}
        #endregion
        #region Functions
        /// <summary>
        /// Paths start in a list and move to a dictionary once there are more than 15; reads check
        /// the dictionary first because the list is emptied at that point.
        /// </summary>
        public IEnumerable<Path> GetPaths(){
            if(_pathsList == null)_pathsList = new List<Path>();
            lock(this)
            return _pathDictionary != null ? _pathDictionary.Values.Where(x => x != null) : _pathsList.Where(x=>x != null);
        }
        public Path GetPath(int taskID){
            if(_pathsList == null)_pathsList = new List<Path>();
            try{
                // A node belonging to the task needs no route, so null here also means "already
                // there".
                if(taskID == task)return null;
                // The dictionary indexer throws on a missing key and the catch turns that into
                // null; the list search returns null on its own.
                return _pathDictionary != null ? _pathDictionary[taskID] : _pathsList.Find(x=>x.task == taskID);
            }catch{return null;}
        }
        public void AddPath(Path p){
            if(_pathsList == null)_pathsList = new List<Path>();
            if(_pathDictionary != null) _pathDictionary.Add(p.task, p);
            else if(_pathsList.Count >= 15){
                _pathDictionary = new Dictionary<int, Path>();
                _pathsList.ForEach(x=>_pathDictionary.Add(x.task, x));
                _pathsList.Clear();
                AddPath(p);
            }
            else _pathsList.Add(p);
        }
        /// <summary>
        /// Drops the dictionary as well, so the node goes back to list mode.
        /// </summary>
        public void ResetPaths(){
            if(_pathsList == null)_pathsList = new List<Path>();
            _pathsList.Clear();
            _pathDictionary = null;
        }
        public PathfindingNode(Vector3 pos, PathfindingNode other, int id){
            this.pos = pos;
            this.id = id;
            // The heading comes from the signed angle around up between -right and the direction
            // from other to this node, with 90 when there is no other node; for example, -90
            // becomes 270 after wrapping.
            rot = other != null ? (Vector3.SignedAngle(-Vector3.right, pos - other.pos, Vector3.up)) : 90;
            while(rot<0)rot += 360; while(rot>=360)rot -= 360;
            width = 1;
            task = -1;
            this.id = id;
            connectedNodes = new List<int>();
            _pathsList = new List<Path>();
            ConnectTwoNodes(this, other);
        }

        /// <summary>
        /// Falls back to this node, with a log message, when no path exists or the node already
        /// belongs to the task.
        /// </summary>
        public PathfindingNode GetNextNode(int taskID) {
            Path p = GetPath(taskID);
            if (p == null) {
                Debug.Log(taskID + " not possible! from: " + id); return this;
            }
            return Dude_Main.instance.nodes[p.nextNode];
        }
        public static void ConnectTwoNodes(PathfindingNode a, PathfindingNode b)
        {
            if (a == null || b == null || a == b) return;
            // Unlinking first means that linking the same pair twice leaves a single entry on each
            // side.
            UnconnectTwoNodes(a, b);
            a.connectedNodes.Add(b.id);
            b.connectedNodes.Add(a.id);
        }
        public static void UnconnectTwoNodes(PathfindingNode a, PathfindingNode b)
        {
            if (a == null || b == null) return;
            // Removes both ids from both lists, so any self-reference is cleared as well.
            a.connectedNodes.RemoveAll(x => x == a.id || x == b.id);
            b.connectedNodes.RemoveAll(x => x == a.id || x == b.id);
        }
        #endregion
    }
    #endregion
    #region Variables
    /// <summary>
    /// Freed slot indices that AddPathNode reuses, so that other nodes keep their ids.
    /// </summary>
    [HideInInspector]
    public List<int> removedPathNodes = new List<int>();
    public static Dude_Main instance;
    [Header("References")]
    public Pathfinding_data_scriptable_object data;
    [HideInInspector]
    public List<PathfindingNode> nodes { get { return data.nodes; } }
    [HideInInspector]
    public List<Dude_Task.Task> tasks { get { return data.tasks; } }
    public GameObject bubblePrefab;
    [HeaderAttribute("Dude spawn values")]
    public AnimationCurve friendlinessCurve;
    [HideInInspector]
    public volatile float deltaTime = 0;
    [HideInInspector]
    public DateTime lastDudeUpdate = DateTime.Now;
    [HideInInspector]
    public Dude_Renderer.LinkedDude renderDudes;
    [HideInInspector]
    public Threading_System threader = null;
    [RangeAttribute(0, 1)]
    public float chanceToUpdateTasksEveryFrame = 0.1f;
    [RangeAttribute(0, 1)]
    public float classTwoActorAnimationChance = 0.5f;
    [HideInInspector]
    public List<Dude_Dude> dudes = new List<Dude_Dude>();
    [HeaderAttribute("Peformance")]
    public int maxDudePositionCalculationsPerFrame = 100;
    public float alwaysUpdateDudeRange = 50;
    [HeaderAttribute("Settings")]
    public bool onlySpawnDudesWhereNotVisible;
    public bool alwaysUpdateDudes;
    /// <summary>
    /// Seat task codes are (classTask + 1) * 100 * 100 + seat number.
    /// </summary>
    private int seatIndexOffset = 100;
    //tasks
    private int dudeTasksCount;
    #endregion
    #region StaticVariables
    /// <summary>
    /// Copies of Unity time values, written in the main-thread action so that worker threads can
    /// read them.
    /// </summary>
    public static float currentThreadSafeTime = 0;
    public static float currentThreadSafeTimeScale = 1;
    public static bool isNavNetworkComplete = false;
    public static int totalDudes;
    public static int totalDudesInClasses;
    public static bool isNeedForIdleActors;
    #endregion
    #region StaticFunctions
    public static bool IsTaskValid(int task) { return task < instance.tasks.Count && task >= 0; }
    public static bool IsNodeValid(int node) { return instance != null && instance.nodes != null && node < instance.nodes.Count && node >= 0; }
    public static Dude_Task.Task GetTask(int task) { return IsTaskValid(task) ? instance.tasks[task] : null; }
    public static bool TryGetTask(int task, out Dude_Task.Task t) { t = IsTaskValid(task) ? instance.tasks[task] : null; return t != null; }
    /// <summary>
    /// Example: code 40005 / 10000 gives 4, minus 1 is class task 3.
    /// </summary>
    public int GetClassTaskFromSeatIndex(int index){ return Mathf.FloorToInt(index / (seatIndexOffset * seatIndexOffset))-1; }
    /// <summary>
    /// Example: 40005 % 10000 gives local seat 5.
    /// </summary>
    int GetLocalSeatIndexFromSeatIndex(int index){ return index % (seatIndexOffset * seatIndexOffset); }
    #endregion
    #region Functions
    
    /// <summary>
    /// A second instance is logged but still replaces the first.
    /// </summary>
    void Awake()
    {
        if (instance != null) Debug.LogError("There should only be one Dude_Main!");
        instance = this;
        SetUp();
    }

    /// <summary>
    /// Tasks are deserialized before route building starts. The coroutine runs its reset steps
    /// synchronously up to its first yield, and the rest continues over later frames.
    /// </summary>
    public void SetUp() {
        LoadTasks();
        tasks.ForEach((x) => { x.Reset(); });
        // Registers one chore that repeatedly claims the next dude index and runs DoTask on it
        // while the counter allows.
        void SetupDudeTask(Threading_System threader) {
            Threading_System.Task dudeTask = new Threading_System.Task();
            dudeTask.name = "Dude task";
            dudeTask.runMethod = () => { };
            dudeTask.setupChoresMethod = () => {
                Threading_System.Chore chore = new Threading_System.Chore();
                chore.canDoNext = () => AreThereThreadTasksToBeDone();
                chore.doNext = () => {
                    int i = -1;
                    // An index at or beyond the dude count is still passed on, and DoTask ignores
                    // it.
                    GetThreadTask(out i);
                    instance.DoTask(i);
                };
                threader.AddChore(chore);
            };
            threader.AddTask(dudeTask);
        }
        CalculatePaths();
        Dude_Bubbles.SetUp();

        threader = new Threading_System(7);
        SetupDudeTask(threader);
    }

    /// <summary>
    /// Seeds a single node at the origin whenever the graph is empty.
    /// </summary>
    void Update(){
        instance = this;
        if (nodes.Count == 0) AddPathNode(Vector3.zero);
        MainPoke();
    }

    public PathfindingNode AddPathNode(Vector3 pos, PathfindingNode connectToThis = null)
    {
        if (removedPathNodes == null) removedPathNodes = new List<int>();
        // Reuses the oldest freed slot. If that fails, the free list is discarded and the node is
        // appended with id equal to the new index.
        if (removedPathNodes.Count > 0)
        {
            try
            {
                PathfindingNode n = new PathfindingNode(pos, connectToThis, removedPathNodes[0]);
                nodes[removedPathNodes[0]] = n;
                removedPathNodes.RemoveAt(0);
                return n;
            }
            catch
            {
                removedPathNodes.Clear();
            }
        }
        PathfindingNode newNode = new PathfindingNode(pos, connectToThis, nodes.Count);
        nodes.Add(newNode);
        return newNode;
    }
    /// <summary>
    /// Unlinks the node from every neighbour; ToArray is needed because UnconnectTwoNodes edits the
    /// list being walked. Only the last node is actually removed. Any other node keeps its slot,
    /// its index is recorded for reuse and it is moved to (-1000, -1000, -1000).
    /// </summary>
    public void RemovePathNode(int i)
    {
        PathfindingNode n = nodes[i];
        foreach (int connected in n.connectedNodes.ToArray())
            PathfindingNode.UnconnectTwoNodes(n, nodes[connected]);
        if (i == nodes.Count - 1)
            nodes.RemoveAt(nodes.Count - 1);
        else{
            removedPathNodes.Add(i);
            n.pos = Vector3.one * -1000;
        }
    }

    /// <summary>
    /// Tasks are stored as a string in the data asset, and LoadTasks replaces the task list from
    /// that string.
    /// </summary>
    public static void SaveTasks(){
        instance.data.nastyWorkaroundToSerializingAbsractClassCalledTask = Dude_AbstractClassWorkaround.ConvertTasksToString(instance.tasks);
    }

    public static void LoadTasks(){
        instance.data.tasks = Dude_AbstractClassWorkaround.ConvertStringToTask(instance.data.nastyWorkaroundToSerializingAbsractClassCalledTask);
    }

    /// <summary>
    /// Skips out-of-range indices, which the thread counter produces once it passes the end of the
    /// list.
    /// </summary>
    public void DoTask(int i) {
        if(i >= dudes.Count || i < 0) return;
        try {
            Dude_Dude dude = dudes[i];
            float sqrCamDist = Dude_Renderer.instance.GetSqrDistanceToCamera(dude.pos);
            float sqrAlwaysUpdateDudeRange = alwaysUpdateDudeRange * alwaysUpdateDudeRange;
            // Dudes inside the range always count as near. Beyond it, the chance is max(0.1, 1 /
            // (d² - r² + 1) - 0.3 if unrendered). With r = 50 and d = 60 that is max(0.1, 1/1101)
            // = 0.1; just past the edge it is close to 1 for rendered dudes.
            bool nearCamera = sqrCamDist < sqrAlwaysUpdateDudeRange ||
                instance.threader.GetRandom() < Mathf.Max(0.1f, 1 / (sqrCamDist - sqrAlwaysUpdateDudeRange + 1) - (dude.render == null ? 0.3f : 0));
            // Only a dude that was visible last time, or that is always updated, starts from zero.
            // Otherwise elapsed time keeps adding up here.
            if(dude.lastUpdateWasVisible || alwaysUpdateDudes)
                dude.updateDeltaTime = 0;
            dude.updateDeltaTime += deltaTime * currentThreadSafeTimeScale;
            dude.Poke(nearCamera || alwaysUpdateDudes);
        } catch(Exception e) {
            Debug.Log(i + "  " + dudes.Count); Debug.Log(e);
        }
    }

    /// <summary>
    /// The counter starts at -1, so the first claim after a refresh returns index 0. Because the
    /// increment is atomic, each index goes to a single caller.
    /// </summary>
    public bool GetThreadTask(out int i) {
        i = -1;
        if (dudes.Count == 0) {
            return false;
        }
        i = Interlocked.Increment(ref dudeTasksCount);
        if (i >= dudes.Count) {
            return false;
        }
        return true;
    }

    public bool AreThereThreadTasksToBeDone() {
        if (dudes.Count <= 0) {
            return false;
        }
        // With 3 dudes, the counter values -1, 0, 1 and 2 still allow a claim, so the fourth claim
        // returns 3, which is rejected. After that the value 3 stops the chore.
        if (dudeTasksCount < -1 || dudeTasksCount >= dudes.Count) {
            return false;
        }
        return true;
    }

    private void RefreshTasks() {
        dudeTasksCount = -1;
    }

    /// <summary>
    /// The queued action recomputes timing from the stamp written at the end of the previous call.
    /// It then handles kills and rendering and finally resets the counter so that workers restart
    /// at index 0 on the updated list.
    /// </summary>
    void MainPoke(){
        
        //get threadsafe variables
        threader.QueueMainThreadAction(() => {
            // The whole gap in milliseconds over 100, so 150 ms gives 1.5 and 1.2 s gives 12.
            deltaTime = (float)DateTime.Now.Subtract(lastDudeUpdate).TotalMilliseconds / 100f;
            // A zero or negative gap, as when the clock moves backwards, becomes 0.01.
            deltaTime = deltaTime > 0f ? deltaTime : 1f / 100f;
            currentThreadSafeTime = Time.time;
            currentThreadSafeTimeScale = Time.timeScale;
            if (UnityEngine.Random.Range(0f, 1f) < chanceToUpdateTasksEveryFrame)
            {
                DoTaskUpdate();
            }
            #region  meh
            int dudeCount = dudes.Count;
            for (int j = 0; j < dudeCount; j++) {

            Dude_Dude d = dudes[j];
            if (d.killMe)
            {
                d.Kill(true);
                dudes.RemoveAt(j);
                // Steps back because the next dude has shifted into slot j and would otherwise be
                // skipped.
                dudeCount--; j--;
                continue;
            }
            if (d.renderMe) d.RenderThisDude();
            else d.DontRenderThisDude();

            if (d.animateMe)
                Animation_Atlas.instance.SetDudeAnimation(d);
        }
            #endregion

            RefreshTasks();
        });

        threader.Run();
        
        //update bubbles
        Dude_Bubbles.PokeAllBubbles();
        
        lastDudeUpdate = DateTime.Now;
    }

    /// <summary>
    /// Stops the worker threads; both this and OnDisable call KillThreads when a threader exists.
    /// </summary>
    void OnApplicationQuit(){
        if(threader != null)threader.KillThreads();
    }

    void OnDisable(){
        if(threader!=null)threader.KillThreads();
    }

    void DoTaskUpdate(){
        // With the defaults, each task is poked with chance 0.1 * 0.1 = 0.01 per frame. Idle
        // actors are needed when 10% of the dudes in classes exceeds the number outside classes;
        // for example, 200 in classes gives 20, which exceeds 15 outside.
        tasks.ForEach(x=>{if(UnityEngine.Random.Range(0f,1f)<0.1f)x.Poke();});
        //post calculations
        isNeedForIdleActors = totalDudesInClasses / 100.0f * 10.0f > totalDudes-totalDudesInClasses;
    }

    //PATHFINDING
    private IEnumerator CalculatePath(Dude_Task.Task t, int taskID)
    {
        // The flood starts from the first non-seat node of the task and fills a queue kept sorted
        // by distance. Each node reached gets one Path pointing back to the node it was reached
        // from, and the first path assigned is never replaced.
        PathfindingNode startNode = nodes.Find(x=>x.task == taskID && !x.isSeat); 
        if (startNode == null) yield break;
        List<PathfindingNode> que = new List<PathfindingNode>();
        que.Add(startNode);
        int nodesSinceYield = 0;
        while(que.Count > 0){
            nodesSinceYield++;
            // Yields every 1000 dequeued nodes so that large graphs spread over several frames.
            if(nodesSinceYield>1000){
                yield return 0;
                nodesSinceYield=0; Debug.LogError("Generating paths...");
            }
            PathfindingNode node = que[0]; que.RemoveAt(0);
            // The start node has no path of its own, so its distance is taken as 0.
            float dstToCurr = node == startNode ? 0 : (node.GetPath(taskID).distance);
            
            foreach(int i in node.connectedNodes){
                PathfindingNode neighbour = nodes[i];
                // Nodes that already have a route and nodes of the same task are never enqueued,
                // so the flood does not pass through other nodes of the task.
                if(neighbour.GetPath(taskID) == null && neighbour.task != taskID){
                    float distToN = dstToCurr + Vector3.Distance(node.pos, neighbour.pos);
                    // A nonzero task range drops neighbours that lie farther away than that range.
                    if(!(t != null && distToN > t.range && t.range != 0)){
                        Path path = new Path(taskID, node.id, distToN);
                        int index = -1; bool insertToQue = false;
                        // The lambda counts up to the first queued node that is farther away. For
                        // queued distances [2, 5, 9] and a new distance of 6, it stops at index 2,
                        // giving [2, 5, 6, 9]; when no queued node is farther, the neighbour is
                        // appended.
                        que.Find(y=>{ index++; if(distToN < y.GetPath(taskID).distance) insertToQue = true; return distToN < y.GetPath(taskID).distance; });
                        neighbour.AddPath(path);
                        if(insertToQue)
                            que.Insert(index, neighbour);
                        else que.Add(neighbour);
                    }
                }
            }
        }
        yield return 0;
    }

    /// <summary>
    /// Walks from a seat along the class task's route. It gives each node after the seat a Path,
    /// under the seat's code, that points back to the previous node, so routes lead from the class
    /// area to the seat. It stops at the class node or after 100 steps, and every distance written
    /// is the same fixed value.
    /// </summary>
    private void CopyPathFromTo(int followPath, int thisPath, PathfindingNode fromNode){
        PathfindingNode n = fromNode;
        int steps = 0;
        PathfindingNode lastNode = null;
        while(true){
            steps++;
            if(steps>100){
                Debug.Log("AAAA"); return;
            }
            Path p = n.GetPath(followPath);
            if (n != fromNode)
                n.AddPath(new Path(thisPath, lastNode.id, 0x539));
            if (n.task == followPath)
                return;
            lastNode = n;
            n = nodes[p.nextNode];
        }
    }

    /// <summary>
    /// The first path is the starting candidate, and a later path replaces it only when it is
    /// shorter and belongs to a "Class" task; a non-class result is rejected afterwards. No paths,
    /// or a task that is not a class task, ends in the catch.
    /// </summary>
    void SetSeatClass(PathfindingNode n){
        if(!n.isSeat) return;
        try{
            Path minPath = (n.GetPaths()).Aggregate((min, nxt) =>
                min.distance > nxt.distance && tasks[nxt.task].GetType() == "Class" ? nxt : min
            );
            if (!TryGetTask(minPath.task, out Dude_Task.Task task))
                return;
            Dude_Task.ClassTask classTask = task as Dude_Task.ClassTask;
            if(classTask.GetType() != "Class")
                return;
            // Replaces the node's task with the seat code, using the seat count before AddSeat as
            // the local number.
            n.task = (minPath.task+1)*seatIndexOffset*seatIndexOffset + classTask.seats.Count;
            classTask.AddSeat(n);
        }catch{
            Debug.LogError("Seat assing error at: " + n.id);
        }
    }

    /// <summary>
    /// Links every pair of seats that lie closer than nearbySeatRange. Each pair is seen twice, but
    /// remove-then-add leaves one entry on each side.
    /// </summary>
    void FindNearbySeats(Dude_Task.ClassTask t)
    {
        t.capacity = t.seats.Count;
        foreach (Dude_Task.ClassTask.Seat seat in t.seats)
        {
            foreach (Dude_Task.ClassTask.Seat other in t.seats)
            {
                if (seat == other) continue;
                if (Vector3.Distance(seat.node.pos, other.node.pos) < t.nearbySeatRange)
                    ConnectSeats(seat,other);
            }
        }
        void ConnectSeats(Dude_Task.ClassTask.Seat seat, Dude_Task.ClassTask.Seat other) {
            seat.nearbySeats.RemoveAll(x => x == seat || x == other);
            other.nearbySeats.RemoveAll(x => x == seat || x == other);
            seat.nearbySeats.Add(other);
            other.nearbySeats.Add(seat);
        }
    }

    public void CalculatePaths(){
        StartCoroutine(CalculatePathsRoutine());
    }

    /// <summary>
    /// Seat codes are at least 10000, so here they count as out of range and fall back to -1 until
    /// SetSeatClass encodes them again.
    /// </summary>
    public IEnumerator CalculatePathsRoutine(){
        nodes.ForEach(x=> {x.ResetPaths();
            if(x.task >= tasks.Count)x.task=-1;});
        tasks.ForEach(x=>x.Reset());
        yield return 0;
        int i = 0;
        foreach(Dude_Task.Task t in tasks){
            if (t != null) { t.id = i;
                if(t.GetType()=="Class")(t as Dude_Task.ClassTask).ClearSeats();
                // Each task's flood finishes before the next one starts.
                yield return StartCoroutine(CalculatePath(t, i++)); yield return 0;
            }
        }
        yield return 0;
        if(tasks.Exists(x=>x.GetType()=="Class"))
            nodes.ForEach(x=>SetSeatClass(x));
        yield return 0;
        tasks.ForEach(x=>{ if(x.GetType()=="Class")FindNearbySeats(x as Dude_Task.ClassTask); x.RecalculateWeight();});
        yield return 0;
        //seats
        foreach(PathfindingNode node in nodes){
            // The counter i is reused from the task loop, so the first yield here can come earlier
            // than after 1000 nodes.
            if(node.isSeat)
                CopyPathFromTo(GetClassTaskFromSeatIndex(node.task), node.task, node);
            if(TryGetTask(node.task, out Dude_Task.Task t))
                if(t.GetType() == "Spawn")
                    (t as Dude_Task.SpawnTask).taskNode = node.id;
            if(++i > 1000){
                yield return 0; i=0;
            }
        }
        Debug.Log("DUDE: Finished generating path.");
        isNavNetworkComplete = true;
    }
    #endregion
}
