/*
 * Simulates one walking agent on a graph of pathfinding nodes. It picks a weighted random task
 * from the paths leaving its node, walks node by node toward the node holding that task, performs
 * it, then resets and picks again. Poke is the per-tick entry: it advances the top and bottom
 * animation queues, writes to the flow map, turns toward goalRot, waits out animation blends, and
 * then runs the current State. States are per-dude instances swapped through SwitchState, which
 * calls End on the old state and Start on the new one. DudeDelegate objects let other code hook
 * the reach, start, end and death moments.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Dude_Dude
{
    public delegate void dudeOperationDelegate(Dude_Dude dude);

    /// <summary>
    /// Holds one primary callback plus a list of linked callbacks. Run invokes the primary, then
    /// every linked one in registration order.
    /// </summary>
    public class DudeDelegate
    {
        public dudeOperationDelegate operation;
        public bool temporary;

        public DudeDelegate(dudeOperationDelegate operation, bool temporary)
        {
            this.operation = operation;
            this.temporary = temporary;
        }

        /// <summary>
        /// Entries marked temporary are removed right after their first Run. Others stay and fire
        /// on every Run.
        /// </summary>
        public List<DudeDelegate> linkedOperations = new List<DudeDelegate>();

        /// <summary>
        /// Defaults to temporary, so a registration fires once unless the caller asks otherwise.
        /// </summary>
        public void Register(dudeOperationDelegate operation, bool temporary = true)
        {
            linkedOperations.Add(new DudeDelegate(operation, temporary));
        }

        public void Run(Dude_Dude dude)
        {
            operation?.Invoke(dude);

            // RemoveAll both invokes and filters here: each linked callback runs once, in list
            // order, and the predicate's return of its temporary flag drops the one-shot entries.
            linkedOperations.RemoveAll(x =>
            {
                x.operation(dude);
                return x.temporary;
            });
        }
    }

    /// <summary>
    /// SwitchState calls Start on entry and End on exit; Poke calls Run each tick unless the dude
    /// is waiting.
    /// </summary>
    public abstract class State
    {
        public abstract void Run(Dude_Dude dude);
        public abstract void Start(Dude_Dude dude);
        public abstract void End(Dude_Dude dude);
    }

    /// <summary>
    /// Walks toward the node whose task equals currentTask, one node at a time, shifting sideways
    /// between lanes to avoid busy flow map cells.
    /// </summary>
    public class MoveToTargetState : State
    {
        public override void Run(Dude_Dude dude)
        {
            if (!dude.doIHaveTask)
            {
                dude.SwitchState(dude.setTaskState);
                return;
            }

            // Returns the point beside currentNode at lateral offset pathWay (kept in [-1, 1])
            // along the node's right axis, possibly after changing lane.
            Vector3 GetTargetPathway()
            {
                // At the start node there is no travel line to orient against, so the node's right
                // axis is used as is.
                if (dude.previousNode == null) return dude.currentNode.pos + dude.currentNode.right * dude.pathWay;

                // The plane contains the travel line from the previous node to the current one and
                // passes through the dude; its normal is horizontal and perpendicular to that
                // line.
                Plane plane = new Plane(Vector3.Cross(dude.previousNode.pos - dude.currentNode.pos, Vector3.up), dude.pos);

                // Flips the node's right axis when it points to the other side of the travel line
                // than the dude's own right. This keeps pathWay meaning the same side relative to
                // the walker, whichever way the node's axis is set.
                Vector3 direction = dude.currentNode.right * ((plane.SameSide(dude.pos + dude.right, dude.pos + dude.currentNode.right)) ? 1 : -1);

                // One lane step in pathWay units, smaller on wider nodes; for example, cellSize
                // 0.5 on width 2 gives 0.25.
                float shift = Dude_Flowmap.instance.cellSize / dude.currentNode.width;
                Vector3 targetForward = dude.currentNode.pos + direction * dude.pathWay;

                // Shifts the dude sideways by exactly the distance the target moved, so a lane
                // change is a side step rather than a diagonal walk, and stores the new lane.
                Vector3 ChangePath(float newPathWay, Vector3 newTarget)
                {
                    dude.pos += newTarget - targetForward;

                    dude.pathWay = newPathWay;

                    return newTarget;
                }

                // Samples the flow map just ahead toward the straight-on, next-lane and
                // previous-lane targets. The code below only changes lane toward a strictly lower
                // value.
                float targetForwardVal = GetFlowMapValueInDir(targetForward - dude.pos);

                // Lanes are clamped to [-1, 1], so at the edge the candidate can equal the current
                // lane.
                float nextPathWay = Mathf.Min(dude.pathWay + shift, 1f);
                Vector3 nextTarget = dude.currentNode.pos + direction * nextPathWay;
                float nextVal = GetFlowMapValueInDir(nextTarget - dude.pos);

                float prevPathWay = Mathf.Max(dude.pathWay - shift, -1f);
                Vector3 prevTarget = dude.currentNode.pos + direction * prevPathWay;
                float prevVal = GetFlowMapValueInDir(prevTarget - dude.pos);

                // No more shuffling about when we get to the destination node, go there quickly
                if ((targetForward - dude.pos).sqrMagnitude <= Mathf.Max(dude.currentNode.width * dude.currentNode.width, 1)) return targetForward;

                // If we're at the edge, only shift inwards
                if (dude.pathWay < -0.85f)
                {
                    // Below -0.85 only the inward (next) lane is considered, and it is taken even
                    // on a tie. If it is not taken, control falls through to the general checks
                    // below.
                    if (targetForwardVal >= nextVal)
                        return ChangePath(nextPathWay, nextTarget);
                }
                else if (dude.pathWay > 0.85f)
                {
                    if (targetForwardVal >= prevVal)
                        return ChangePath(prevPathWay, prevTarget);
                }

                // If we're all good, don't shift
                if (targetForwardVal <= 0f) return targetForward;

                // Otherwise, change pathways if we can
                if (Dude_Main.instance.threader.GetRandom() > 0.5f)
                {
                    // A coin flip decides which side is tried first, so lane changes have no fixed
                    // side bias.
                    if (targetForwardVal > nextVal)
                        return ChangePath(nextPathWay, nextTarget);
                    else if (targetForwardVal > prevVal)
                        return ChangePath(prevPathWay, prevTarget);
                }
                else
                {
                    if (targetForwardVal > prevVal)
                        return ChangePath(prevPathWay, prevTarget);
                    else if (targetForwardVal > nextVal)
                        return ChangePath(nextPathWay, nextTarget);
                }

                // Neither neighbouring lane is better, so the dude stays in its lane.
                return targetForward;
            }
            // Samples 1.1 cells from the dude along dir, which places the sample just past the
            // cell around pos that Poke writes with Set each tick.
            float GetFlowMapValueInDir(Vector3 dir)
            {
                return Dude_Flowmap.instance.Lookup(dude.pos + dir.normalized * Dude_Flowmap.instance.cellSize * 1.1f, Dude_Main.currentThreadSafeTime);
            }

            Vector3 target = GetTargetPathway();

            // MoveTowardsTarget returns true only on arrival. The dude then either advances to the
            // next node toward its task or, when already on the task node, hands over to
            // StartTaskState.
            if (MoveTowardsTarget(dude, target))
            {
                if (dude.currentNode.task != dude.currentTask)
                {
                    // previousNode is kept for the travel-line plane above and for height
                    // interpolation in MoveTowardsTarget.
                    dude.previousNode = dude.currentNode;
                    dude.currentNode = dude.currentNode.GetNextNode(dude.currentTask);
                }
                else
                    dude.SwitchState(dude.startTaskState);
            }
        }

        public override void Start(Dude_Dude dude)
        {
            // dt returns updateDeltaTime for invisible dudes; zeroing it means no time accumulated
            // before this state is spent as movement.
            dude.updateDeltaTime = 0;
            dude.SetAnimation(Animation_Atlas.instance.walkTopAnimation, Animation_Atlas.instance.walkBotAnimation);
        }

        public override void End(Dude_Dude dude)
        {
        }
    }

    /// <summary>
    /// Plays an AnimationTask's sequence: it walks to each entry's pos, faces its rot, plays its
    /// named top and bottom animations for its time, then asks the task for the next entry.
    /// </summary>
    public class AnimationState : State
    {
        private Dude_Task.AnimationTask animTask;
        private Dude_Task.AnimationTask.Anim anim;

        private float animTimeLeft;

        /// <summary>
        /// Set when a new entry is chosen, so the entry's stored animations are applied once, on
        /// arrival at its position; the walk animation plays meanwhile.
        /// </summary>
        private bool initAnimation = false;

        void SetAnim(Dude_Dude dude, Dude_Task.AnimationTask.Anim nextAnim)
        {
            // Without a next animation the state keeps anim as it is.
            if (nextAnim == null) return;

            anim = nextAnim;
            animTimeLeft = nextAnim.time;

            // Walk animation while moving to the entry's position; the entry's own clips replace
            // it on arrival.
            dude.SetAnimation(Animation_Atlas.instance.walkTopAnimation, Animation_Atlas.instance.walkBotAnimation);

            initAnimation = true;
        }
        public override void Run(Dude_Dude dude)
        {
            // anim stays null only when Start found no entries, since SetAnim ignores null.
            if (anim == null)
            {
                dude.SwitchState(dude.setTaskState);
                return;
            }
            if (animTask.animations.Count == 0)
            {
                dude.SwitchState(dude.setTaskState);
                return;
            }

            // Invisible dudes freeze the sequence entirely, including the countdown.
            if (!dude.amIVisible)
                return;

            if (MoveTowardsTarget(dude, anim.pos))
            {
                dude.goalRot = anim.rot;

                if (initAnimation)
                {
                    initAnimation = false;
                    // Clips are found by name in the atlas list; Find yields null when no name
                    // matches.
                    dude.SetAnimation(Animation_Atlas.instance.data.animations.Find(x => x.name == anim.topAnim), Animation_Atlas.instance.data.animations.Find(x => x.name == anim.botAnim));
                }

                animTimeLeft -= dude.dt * Dude_Main.currentThreadSafeTimeScale;

                if (animTimeLeft <= 0)
                    SetAnim(dude, animTask.GetNextAnimation(anim));

            }
        }

        public override void Start(Dude_Dude dude)
        {
            // The dude is on its task node here, so the node's task is the one being animated.
            animTask = Dude_Main.GetTask(dude.currentNode.task) as Dude_Task.AnimationTask;

            if (animTask.animations.Count > 0)
                SetAnim(dude, animTask.animations[0]);
        }

        public override void End(Dude_Dude dude)
        {
        }
    }

    /// <summary>
    /// Does nothing while grouped, because LeadGroupState positions the followers; once the group
    /// is gone the dude resumes walking.
    /// </summary>
    public class FollowGroupState : State
    {
        public override void Run(Dude_Dude dude)
        {
            if (dude.group == null)
            {
                dude.SwitchState(dude.moveToTargetState);
                return;
            }
        }

        public override void Start(Dude_Dude dude)
        {
        }

        public override void End(Dude_Dude dude)
        {
        }
    }
    /// <summary>
    /// Drives the leader with MoveToTargetState's Run, then snaps every follower to its group slot
    /// and to the leader's heading.
    /// </summary>
    public class LeadGroupState : State
    {
        public override void Run(Dude_Dude dude)
        {
            if (dude.group == null)
            {
                dude.SwitchState(dude.startTaskState);
                return;
            }
            // Arriving at the task node dissolves the whole group before the leader resumes normal
            // walking, which then hands over to StartTaskState.
            if (dude.haveReachedTask)
            {
                dude.group.group.Dissolve();
                dude.SwitchState(dude.moveToTargetState);
                return;
            }

            // Called directly without switching, so any SwitchState made inside it replaces this
            // state.
            dude.moveToTargetState.Run(dude);

            foreach (Dude_Dude follower in dude.group.group.followers)
            {
                follower.pos = follower.group.GetWorldPosition();
                follower.goalRot = dude.goalRot;
            }
        }

        public override void Start(Dude_Dude dude)
        {
        }

        public override void End(Dude_Dude dude)
        {
        }
    }

    /// <summary>
    /// Fires the end callbacks, then Reset clears the task and switches to SetTaskState.
    /// </summary>
    public class EndTaskState : State
    {
        public override void Run(Dude_Dude dude)
        {
            dude.OnEndTaskDelegate.Run(dude);
            // A class ended before the dude sat must not start when it later sits elsewhere.
            dude.OnStartTaskDelegate.linkedOperations.Clear();
            dude.Reset();
        }

        public override void Start(Dude_Dude dude)
        {
        }

        public override void End(Dude_Dude dude)
        {

        }
    }

    public class SetTaskState : State
    {
        /// <summary>
        /// Budget of non-priority tasks. Choosing a priority task sets it to (int)(GetRandom() *
        /// 3), for example 0.8 gives (int)2.4 = 2; each non-priority choice decrements it.
        /// Non-priority tasks other than "Leave" are allowed only while it is above zero.
        /// </summary>
        int idleTasksLeft;

        public override void Run(Dude_Dude dude)
        {

            bool RandomizeTask()
            {
                // Candidates are the tasks on paths out of this node, excluding the node's own
                // task and missing tasks. They must have non-negative weight, a matching society
                // (-1 matches any on either side), and be priority, "Leave", or allowed by the
                // idle budget.
                List<Dude_Task.Task> validTasks = dude.currentNode.GetPaths()
                    .Where(x => x.task != dude.currentNode.task)
                    .Select(x => Dude_Main.GetTask(x.task))
                    .Where(x => x != null)
                    .Where(x => x.weight >= 0 && (x.societyIndex == dude.societyIndex || x.societyIndex == -1 || dude.societyIndex == -1) && (x.isPriority || x.GetType() == "Leave" || idleTasksLeft > 0))
                    .ToList();

                List<Dude_Task.Task> sameSocietyTasks = validTasks
                    .Where(x => x.societyIndex == dude.societyIndex || dude.societyIndex == -1)
                    .ToList();

                List<Dude_Task.Task> priorityTasks = validTasks
                    .Where(x => x.isPriority)
                    .ToList();

                List<Dude_Task.Task> prioritySameSocietyTasks = sameSocietyTasks
                    .Where(x => x.isPriority)
                    .ToList();

                // Draws weighted random tasks up to 100 times, dropping each one the dude rejects
                // so it is not drawn again. Each tier list is its own ToList copy, so a task
                // rejected in one tier can still be drawn in a later tier.
                bool GetTask(List<Dude_Task.Task> list)
                {
                    Dude_Task.Task newTask = null;

                    for (int i = 0; i < 100; i++)
                    {
                        if (list.Count == 0)
                            return false;

                        newTask = HelpfulMethods.GetWeightedRandom(list, x => x.weight);

                        if (newTask == null)
                            return false;

                        if (newTask.DudeWantsThisTask(dude))
                        {
                            dude.currentTask = newTask.id;
                            return true;
                        }

                        list.RemoveAll(x => x.id == newTask.id);
                    }
                    Debug.Log("!!!");
                    return false;
                }

                // Tiers run from most to least specific: priority tasks of the dude's society, any
                // of its society, priority tasks of any society, then every candidate.
                if (GetTask(prioritySameSocietyTasks)) return true;
                if (GetTask(sameSocietyTasks)) return true;
                if (GetTask(priorityTasks)) return true;
                if (GetTask(validTasks)) return true;

                // -1 means no task, which makes doIHaveTask false.
                dude.currentTask = -1;
                return false;
            }

            if (RandomizeTask())
                dude.SwitchState(dude.moveToTargetState);
            else
            {
                // The state is left unchanged, so the next Poke retries the choice.
                Debug.Log("DUDE: Unable to find a task at node: " + dude.currentNode.id);
            }
        }

        public override void Start(Dude_Dude dude)
        {
        }

        /// <summary>
        /// After a successful choice, End runs with currentTask set, which updates the idle budget
        /// for the next choice.
        /// </summary>
        public override void End(Dude_Dude dude)
        {
            if (dude.currentTask == -1) return;

            if (Dude_Main.GetTask(dude.currentTask).isPriority)
                idleTasksLeft = (int)(Dude_Main.instance.threader.GetRandom() * 3);
            else
                idleTasksLeft--;
        }
    }

    /// <summary>
    /// Counts timeLeftDoingTask down using slowDt, the frame delta even when invisible, and ends
    /// the task at zero or below.
    /// </summary>
    public class DoingTaskState : State
    {
        public override void Run(Dude_Dude dude)
        {
            dude.timeLeftDoingTask -= dude.slowDt * Dude_Main.currentThreadSafeTimeScale;
            if (dude.timeLeftDoingTask <= 0)
                dude.SwitchState(dude.endTaskState);
        }

        public override void Start(Dude_Dude dude)
        {
            dude.updateDeltaTime = 0;
        }

        public override void End(Dude_Dude dude)
        {
        }
    }

    /// <summary>
    /// Entered on arrival at the task node, or from LeadGroupState when the group disappears, which
    /// may be before arrival.
    /// </summary>
    public class StartTaskState : State
    {
        public override void Run(Dude_Dude dude)
        {
            if (!dude.doIHaveTask)
            {
                dude.SwitchState(dude.setTaskState);
                return;
            }

            // A seat takes two Runs: the first snaps the heading to the node's rot minus 90 and
            // returns; the next places the dude on the node and fires the start callbacks.
            if (dude.amSitting)
            {
                float goalRot = dude.currentNode.rot - 90;

                if (dude.rot != goalRot)
                {
                    dude.rot = goalRot;
                    dude.goalRot = goalRot;
                    return;
                }
                else
                    dude.pos = dude.currentNode.pos;

                Dude_Main.instance.GetClassTaskFromSeatIndex(dude.currentTask);

                dude.OnStartTaskDelegate.Run(dude);
            }
            else
            {
                // Non-seat tasks fire the reach callbacks, and animation tasks hand control to
                // AnimationState instead of DoingTaskState.
                dude.OnReachTaskDelegate.Run(dude);

                if (Dude_Main.GetTask(dude.currentNode.task) is Dude_Task.AnimationTask)
                {
                    dude.SwitchState(dude.animationState);
                    return;
                }
            }

            // haveReachedTask is false only when this state was entered before arrival, so walking
            // resumes.
            if (!dude.haveReachedTask)
                dude.SwitchState(dude.moveToTargetState);
            else
                dude.SwitchState(dude.doingTaskState);
        }

        public override void Start(Dude_Dude dude)
        {
        }

        public override void End(Dude_Dude dude)
        {
        }
    }

    public Vector3 pos;

    /// <summary>
    /// Heading in degrees; see forward for the axis convention.
    /// </summary>
    public float rot;
    public float goalRot;
    /// <summary>
    /// Lateral lane offset across a node, kept in [-1, 1], with 0 on the node's centre line.
    /// </summary>
    public float pathWay;
    /// <summary>
    /// Distance per second of dt, scaled by the time scale in MoveTowardsTarget.
    /// </summary>
    public float speed;
    public float rotateSpeed;

    public float friendliness;

    /// <summary>
    /// -1 acts as a wildcard when matching tasks.
    /// </summary>
    public int societyIndex;
    /// <summary>
    /// Task id being pursued, or -1 for none.
    /// </summary>
    public int currentTask;

    public Dude_Renderer.LinkedDude render = null;

    /// <summary>
    /// Animation queues: index 0 is playing, and the last entry is the newest request. SetAnimation
    /// appends to the end, and Poke drops the head when it expires while others remain, so each
    /// list keeps at least one entry.
    /// </summary>
    public List<Animation_Data.RuntimeData> topAnim = new List<Animation_Data.RuntimeData>() { new Animation_Data.RuntimeData(Animation_Atlas.instance.walkTopAnimation) }, botAnim = new List<Animation_Data.RuntimeData>() { new Animation_Data.RuntimeData(Animation_Atlas.instance.walkBotAnimation) };

    /// <summary>
    /// rot 0 faces +Z and rot 90 faces +X, so rot increases clockwise when seen from above.
    /// </summary>
    public Vector3 forward
    {
        get
        {
            return new Vector3(Mathf.Sin(rot * Mathf.Deg2Rad), 0, Mathf.Cos(rot * Mathf.Deg2Rad));
        }
    }
    /// <summary>
    /// Heading plus 90 degrees; at rot 0 this is +X.
    /// </summary>
    public Vector3 right
    {
        get
        {
            return new Vector3(Mathf.Sin((rot + 90) * Mathf.Deg2Rad), 0, Mathf.Cos((rot + 90) * Mathf.Deg2Rad));
        }
    }

    public Dude_Groups.GroupWrapper group = null;

    public State currentState;

    /// <summary>
    /// Per-dude instances, because AnimationState and SetTaskState keep per-dude fields.
    /// </summary>
    protected MoveToTargetState moveToTargetState = new MoveToTargetState();
    protected FollowGroupState followGroupState = new FollowGroupState();
    protected StartTaskState startTaskState = new StartTaskState();
    protected LeadGroupState leadGroupState = new LeadGroupState();
    protected SetTaskState setTaskState = new SetTaskState();
    protected DoingTaskState doingTaskState = new DoingTaskState();
    protected EndTaskState endTaskState = new EndTaskState();
    protected AnimationState animationState = new AnimationState();

    private bool haveReachedTask { get { return currentNode.task == currentTask; } }
    private bool amIVisible { get { return renderMe; } }
    private bool amDoingTask { get { return timeLeftDoingTask > 0; } }
    /// <summary>
    /// Exact float equality; RotateToGoalRot snaps rot to goalRot on the last step so this can
    /// become true.
    /// </summary>
    private bool amFacingTarget { get { return rot == goalRot; } }
    private bool haveIFinishedTask { get { return timeLeftDoingTask < 0; } }
    private bool amSitting { get { return haveReachedTask && currentNode.isSeat; } }
    private bool doIHaveTask { get { return currentTask != -1; } }
    private bool amIInGroup { get { return group != null; } }
    private bool amFollower { get { if (!amIInGroup) return false; return !group.isController; } }
    /// <summary>
    /// While positive, Poke skips state logic, for example during an animation blend.
    /// </summary>
    private bool amIWaiting { get { return wait > 0; } }

    public Dude_Main.PathfindingNode currentNode;
    public Dude_Main.PathfindingNode previousNode = null;

    public float timeLeftDoingTask;

    public float wait;

    /// <summary>
    /// Visible dudes use the frame delta; invisible ones use updateDeltaTime.
    /// </summary>
    private float dt { get { if (!amIVisible) return updateDeltaTime; return Dude_Main.instance.deltaTime; } }
    private float slowDt { get { return Dude_Main.instance.deltaTime; } }

    public float updateDeltaTime;
    public bool lastUpdateWasVisible;

    public DudeDelegate OnStartTaskDelegate, OnEndTaskDelegate, OnReachTaskDelegate, OnDieDelegate;

    public bool renderMe = false;

    public bool killMe = false;

    public bool animateMe = false;

    /// <summary>
    /// Starts in SetTaskState without calling its Start, with a random lane and a friendliness
    /// drawn through the main curve.
    /// </summary>
    public Dude_Dude(Dude_Main.PathfindingNode startNode, int societyIndex = 0, float speed = 0.5f, float rotateSpeed = 180)
    {
        currentNode = startNode;
        this.speed = speed;

        this.rotateSpeed = rotateSpeed;

        pos = startNode.pos;
        rot = startNode.rot;

        this.societyIndex = societyIndex;

        currentTask = -1;

        pathWay = Random.Range(-1f, 1f);

        friendliness = Dude_Main.instance.friendlinessCurve.Evaluate(Random.Range(0, 1f));

        currentState = setTaskState;

        OnStartTaskDelegate = new DudeDelegate(null, false);
        OnEndTaskDelegate = new DudeDelegate(null, false);
        OnDieDelegate = new DudeDelegate(null, false);
        OnReachTaskDelegate = new DudeDelegate(null, false);

        Dude_Main.totalDudes++;
    }

    #region Animations

    /// <summary>
    /// Looks up a blend from the newest queued clips to the requested ones, then queues the blend
    /// (if any) followed by the target clip. With waitForBlend, the top blend's length becomes
    /// wait, pausing state logic until it has played.
    /// </summary>
    public void SetAnimation(Animation_Data.StoredData nextTopAnimation, Animation_Data.StoredData nextBotAnimation, bool waitForBlend = true)
    {
        Animation_Data.RuntimeData topAnim = this.topAnim[this.topAnim.Count - 1];
        Animation_Data.RuntimeData botAnim = this.botAnim[this.botAnim.Count - 1];

        Animation_Data.StoredData topBlend = Animation_Atlas.instance.GetBlend(topAnim.anim, nextTopAnimation);
        Animation_Data.StoredData botBlend = Animation_Atlas.instance.GetBlend(botAnim.anim, nextBotAnimation);

        if (topBlend != null)
            this.topAnim.Add((new Animation_Data.RuntimeData(topBlend)));

        if (botBlend != null)
            this.botAnim.Add((new Animation_Data.RuntimeData(botBlend)));

        this.topAnim.Add(new Animation_Data.RuntimeData(nextTopAnimation));
        this.botAnim.Add(new Animation_Data.RuntimeData(nextBotAnimation));

        if (waitForBlend)
            if (topBlend != null)
                wait = topBlend.lengthInSeconds;
    }

    #endregion

    public void LookAt(Vector3 target)
    {
        // Measured from +Z around +Y, matching rot; a target due +X gives 90.
        goalRot = Vector3.SignedAngle(Vector3.forward, (target - pos).normalized, Vector3.up);
    }

    /// <summary>
    /// Always fires the death callbacks and sets killMe; finishHim also lowers the dude count and
    /// removes the dude from the render list.
    /// </summary>
    public void Kill(bool finishHim = false)
    {
        OnDieDelegate.Run(this);
        killMe = true;
        if (!finishHim) return;

        Dude_Main.totalDudes--;

        DontRenderThisDude();
    }

    public void Reset()
    {
        currentTask = -1;
        timeLeftDoingTask = 0;
        SetAnimation(Animation_Atlas.instance.walkTopAnimation, Animation_Atlas.instance.walkBotAnimation);

        SwitchState(setTaskState);
    }

    /// <summary>
    /// The first dude to render becomes the head of the renderer's linked list; later ones are
    /// appended to it.
    /// </summary>
    public void RenderThisDude()
    {
        if (render == null)
        {
            if (Dude_Main.instance.renderDudes != null)
                render = Dude_Main.instance.renderDudes.AddToList(this);
            else
                render = Dude_Main.instance.renderDudes = new Dude_Renderer.LinkedDude(this);
        }
    }

    public void DontRenderThisDude()
    {
        if (render != null)
        {
            render.RemoveThis();
            render = null;
        }
    }

    Vector2 Flatten(Vector3 a) { return new Vector2(a.x, a.z); }
    Vector3 Extrude(Vector2 a, float y = 0) { return new Vector3(a.x, y, a.y); }

    /// <summary>
    /// Normalises both angles to [0, 360) and turns the shorter way by at most rotateSpeed times
    /// dt. For rot 350 and goalRot 10, the right turn is 360 - 350 + 10 = 20 and the left turn is
    /// 340, so it turns right. Unrendered dudes snap at once.
    /// </summary>
    void RotateToGoalRot()
    {
        rot = Mathf.Repeat(rot, 360);
        goalRot = Mathf.Repeat(goalRot, 360);

        // The 0.1 floor keeps turning going when dt is tiny or zero.
        float maxAmount = rotateSpeed * Mathf.Max(dt, 0.1f) * Dude_Main.currentThreadSafeTimeScale;

        float rightAmount = (goalRot >= rot) ? goalRot - rot : 360 - rot + goalRot;
        float leftAmount = (goalRot <= rot) ? rot - goalRot : rot + 360 - goalRot;

        if (leftAmount <= maxAmount || rightAmount <= maxAmount || render == null)
        {
            rot = goalRot;
            return;
        }

        bool isRight = rightAmount < leftAmount;
        rot += (isRight) ? maxAmount : -maxAmount;
    }

    /// <summary>
    /// Compares distance in the XZ plane and returns true only on arrival. For example, speed 0.5,
    /// dt 0.1 and scale 1 give a 0.05 step, so arrival snaps within 0.05·√2 ≈ 0.071. Within
    /// √2·max(width, 1), or when not rendered, the dude steps straight at the target; farther away
    /// it steers and walks along its heading.
    /// </summary>
    static bool MoveTowardsTarget(Dude_Dude dude, Vector3 target)
    {
        float sqrDist = (dude.Flatten(target) - dude.Flatten(dude.pos)).sqrMagnitude;

        Vector3 normDir = (target - dude.pos).normalized;

        float maxAmount = dude.speed * dude.dt * Dude_Main.currentThreadSafeTimeScale;
        float sqrMaxAmount = maxAmount * maxAmount;

        if (sqrDist <= sqrMaxAmount * 2) // if we'll reach it
        {
            dude.pos = target;
            return true;
        }
        else if (sqrDist <= (Mathf.Max(dude.currentNode.width * dude.currentNode.width, 1)) * 2 || dude.render == null) // If we're near it or not visible only move
        {
            dude.pos += (target - dude.pos).normalized * maxAmount;
        }
        else // If we're far away, we should rotate to it instead of moving
        {
            // The +X-based angle plus 90 converts to rot's +Z-based convention; a target due +Z
            // gives -90 + 90 = 0.
            dude.goalRot = Vector3.SignedAngle(Vector3.right, normDir, Vector3.up) + 90;

            // Height is interpolated by the fraction of the previous-node-to-target distance
            // already covered, so slopes are followed smoothly.
            float goalY = (dude.previousNode != null) ? ((dude.pos.y != target.y) ? Mathf.Lerp(dude.pos.y, target.y, Vector3.Distance(dude.pos, dude.previousNode.pos) / Vector3.Distance(target, dude.previousNode.pos)) : dude.pos.y) : dude.pos.y;

            // Steps along the current heading rather than straight at the target, so the path
            // curves while rotation catches up.
            dude.pos = dude.Extrude(dude.Flatten(dude.pos + dude.forward * maxAmount), goalY);
        }

        return false;
    }

    /// <summary>
    /// Per-tick update, locked on the dude. With false, only visibility and animation queue timing
    /// advance.
    /// </summary>
    public void Poke(bool doAllOperationsOrOnlyNeccesary = true)
    {
        void DoRenderLoop()
        {
            renderMe = Dude_Renderer.instance.IsVisible(pos);

            animateMe = false;

            // Each head clip counts its remaining seconds down. On expiry the head is dropped if
            // another clip is queued, and animateMe flags the change; otherwise the clip loops by
            // resetting to its length.
            Animation_Data.RuntimeData topAnim = this.topAnim[0];
            Animation_Data.RuntimeData botAnim = this.botAnim[0];

            topAnim.value -= Dude_Main.instance.deltaTime;
            botAnim.value -= Dude_Main.instance.deltaTime;

            if (topAnim.value <= 0)
            {
                if (this.topAnim.Count > 1)
                {
                    this.topAnim.RemoveAt(0);
                    animateMe = true;
                }
                else
                    topAnim.value = topAnim.anim.lengthInSeconds;
            }
            if (botAnim.value <= 0)
            {
                if (this.botAnim.Count > 1)
                {
                    this.botAnim.RemoveAt(0);
                    animateMe = true;
                }
                else
                    botAnim.value = botAnim.anim.lengthInSeconds;
            }
        }

        lock (this)
        {
            DoRenderLoop();

            lastUpdateWasVisible = doAllOperationsOrOnlyNeccesary;
            if (!doAllOperationsOrOnlyNeccesary)
                return;

            // Writes the dude's position and time into the flow map that MoveToTargetState
            // samples.
            if (Dude_Flowmap.instance != null)
                Dude_Flowmap.instance.Set(pos, Dude_Main.currentThreadSafeTime);

            if (!amFacingTarget)
                RotateToGoalRot();

            Weather_Effect_Snow.instance.AddSnowUpdate((render != null) ? render.smoothPos : pos);

            if (amIVisible)
                if (Dude_Main.instance.threader.GetRandom() > 0.9997f)
                    Dude_Bubbles.AddBubble(this);

            // While waiting, wait drains by dt and the state does not run.
            if (amIWaiting)
            {
                wait -= dt;
                return;
            }

            if (currentState != null)
                currentState.Run(this);
        }
    }

    /// <summary>
    /// End runs on the old state before Start on the new one, and currentState is assigned only
    /// after Start; switching to the same state still calls its End and Start.
    /// </summary>
    protected void SwitchState(State newState)
    {
        if (currentState != null)
            currentState.End(this);

        newState.Start(this);

        currentState = newState;
    }
    public void ForceNewTaskState()
    {
        SwitchState(setTaskState);
    }
    public void ForceEndTaskState()
    {
        SwitchState(endTaskState);
    }
    /// <summary>
    /// Followers, meaning non-controller group members, idle in FollowGroupState; any other dude
    /// leads.
    /// </summary>
    public void ForceGroupState()
    {
        if (amFollower)
            SwitchState(followGroupState);
        else
            SwitchState(leadGroupState);
    }
}
