/*
 * Models the tasks that simulated dudes choose, travel to, perform and leave, and how attractive
 * each task is. A dude takes a task through DudeWantsThisTask, which reserves a slot in
 * dudesOnTheirWayCount and registers the task's callbacks on the dude's delegates. From then on
 * the dude's reach, start and end events drive OnReachTask, OnStartTask and OnEndTask, which move
 * the dude between the on-their-way count and the actors list. RecalculateWeight runs after these
 * changes and sets weight to -1 once the task is full, so later requests are refused. Poke lets
 * outside code nudge a task: kicking extra actors, spawning dudes, or starting and stopping
 * talking pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Dude_Task handles the data behind tasks, what they do in general and in singular cases. Also handles their weighting.
/// </summary>
public class Dude_Task {
    /*
     * STATIC METHODS
     */

    /// <summary>
    /// Convencience method to set time in dude
    /// </summary>
    /// <param name="dude">dude with time to set</param>
    /// <param name="time">amount of time to set</param>
    protected static void SetDudeTaskTime(Dude_Dude dude, float time = Mathf.Infinity) {
        // Infinity is the default and is what ClassTask uses for seated dudes. Circle and Line
        // tasks pass a finite value drawn from their minTime..maxTime range.
        dude.timeLeftDoingTask = time;
    }

    /*
     * TASK (parent)
     */
    [Serializable]
    public abstract class Task {
        /// <summary>
        /// Created on first access through actors, so callers never see null even on an instance
        /// built without running a constructor.
        /// </summary>
        private List<Dude_Dude> _actors;
        public List<Dude_Dude> actors { get {
                if (_actors == null) _actors = new List<Dude_Dude>();
                return _actors;
            }
        }
        /// <summary>
        /// Raised when a dude accepts the task and lowered when it starts it. Together with
        /// actors.Count it gives closedSlots, so a task fills up before anyone has actually
        /// arrived.
        /// </summary>
        public int dudesOnTheirWayCount;

        public int capacity;
        /// <summary>
        /// A societyIndex of -1 matches any society: TrySpawnDudes accepts it for every society,
        /// and TrySpawnGroup picks a random society for it.
        /// </summary>
        public int id, societyIndex = -1;
        public string name;
        public float range;
        public bool isPriority;
        /// <summary>
        /// Negative means full or closed, and the subclasses' DudeWantsThisTask then refuses.
        /// SpawnTask only counts a priority task as needing dudes when its weight is above 0.
        /// </summary>
        public float weight;
        public List<string> taskTopAnimations, taskBotAnimations;

        protected List<Animation_Data.RuntimeData> _taskTopAnimationPool, _taskBotAnimationPool;

        public abstract void OnStartTask(Dude_Dude dude);       // called when dude starts task
        public abstract void OnEndTask(Dude_Dude dude);         // called when dude ends task
        /// <summary>
        /// Returning true means the dude now holds the task: the implementations register their
        /// callbacks and reserve a slot before returning.
        /// </summary>
        public abstract bool DudeWantsThisTask(Dude_Dude dude);
        public abstract void Poke();
        /// <summary>
        /// Hides object.GetType with a short string tag; TrySpawnDudes compares it with "Leave".
        /// </summary>
        public abstract string GetType();
        public int closedSlots { get { return dudesOnTheirWayCount + actors.Count; } }
        /// <summary>
        /// Example: capacity 3, one actor and one dude on its way gives closedSlots 2 and openSlots
        /// 1. A negative capacity gives negative open slots.
        /// </summary>
        public int openSlots { get { return capacity - closedSlots; } }


        /// <summary>
        /// The name list is resolved to animation data once and cached until Reset clears it. Each
        /// read then draws a new weighted-random entry, weighted by each entry's value.
        /// </summary>
        protected Animation_Data.StoredData getTopAnimation{
            get {
                if (_taskTopAnimationPool == null) {
                    _taskTopAnimationPool = Animation_Atlas.instance.GetTaskAnimationsFromString(taskTopAnimations);
                }
                return HelpfulMethods.GetWeightedRandom<Animation_Data.RuntimeData>(_taskTopAnimationPool, x => x.value).anim;
            }
        }
        protected Animation_Data.StoredData getBotAnimation{
            get {
                if (_taskBotAnimationPool == null) {
                    _taskBotAnimationPool = Animation_Atlas.instance.GetTaskAnimationsFromString(taskBotAnimations);
                }
                return HelpfulMethods.GetWeightedRandom<Animation_Data.RuntimeData>(_taskBotAnimationPool, x => x.value).anim;
            }
        }

        /// <summary>
        /// By default a dude starts the task as soon as it arrives. ClassTask overrides this to
        /// pick a seat first.
        /// </summary>
        public virtual void OnReachTask(Dude_Dude dude) {
            OnStartTask(dude);
        }
        /// <summary>
        /// Only the end and reach callbacks are registered here, because the base OnReachTask calls
        /// OnStartTask itself. ClassTask also registers OnStartTask.
        /// </summary>
        public virtual void RegisterDude(Dude_Dude dude) {
            dude.OnEndTaskDelegate.Register(OnEndTask, true);
            dude.OnReachTaskDelegate.Register(OnReachTask, true);
        }
        public virtual void RecalculateWeight() {
            // -1 once reserved plus active dudes reach capacity, otherwise 1.
            weight = closedSlots >= capacity ? -1 : 1;
        }
        /// <summary>
        /// Clearing the pools makes the next animation read resolve the name lists again, so edited
        /// names take effect.
        /// </summary>
        public virtual void Reset() {
            _taskTopAnimationPool = null;
            _taskBotAnimationPool = null;
            dudesOnTheirWayCount = 0;
            actors.Clear();
        }
    }

    /*
     * class task
     */
    [Serializable]
    public class ClassTask : Task {
        /// <summary>
        /// Created on first access, like actors. Seats hold the occupying dude and feed both seat
        /// choice and neighbour lookup.
        /// </summary>
        private List<Seat> _seats;
        public List<Seat> seats { get {
                if (_seats == null) _seats = new List<Seat>();
                return _seats;
            }
        }
        /// <summary>
        /// Incremented in OnStartTask and decremented in OnEndTask only for a dude that was found
        /// in actors.
        /// </summary>
        public int sittingDudes;
        public float nearbySeatRange = 3f;

        public Incoming_Data.TimetableEntry[] entries;
        /// <summary>
        /// Pairs currently talking. Each dude appears in at most one pair, because ToggleTalking
        /// checks for an existing pair before making one.
        /// </summary>
        List<TalkingClass> talkingDudes = new List<TalkingClass>();

        /// <summary>
        /// Reset runs last and calls UpdateClassroom(0). With no seats yet, capacity becomes min(0,
        /// 0) = 0 and weight becomes -1, so a new class refuses dudes until UpdateClassroom is
        /// given a people number.
        /// </summary>
        public ClassTask() {
            capacity = -1;
            isPriority = true;
            weight = 1;
            societyIndex = 0;
            name = "new Class";
            range = 100;
            Reset();
        }
        public void ClearSeats() {
            seats.Clear();
        }
        public void AddSeat(Dude_Main.PathfindingNode node) {
            seats.Add(new Seat(node));
        }
        /// <summary>
        /// The reservation moves from the on-their-way count into actors. The time is infinite, so
        /// a seated dude stays until something forces it out.
        /// </summary>
        public override void OnStartTask(Dude_Dude dude) {
            lock (this) {
                dudesOnTheirWayCount--;
                sittingDudes++;
                actors.Add(dude);
                UpdateAnimation(dude);
                SetDudeTaskTime(dude, Mathf.Infinity);
            }
        }
        /// <summary>
        /// Runs on arrival at the classroom. It claims a free seat and points the dude at the task
        /// id stored on that seat's node; the later start event then calls OnStartTask.
        /// </summary>
        public override void OnReachTask(Dude_Dude dude) {
            Seat GetBestSeat(float friendScore) {
                return seats
                    .Where(x => x.dude == null)
                    .OrderBy(x => Dude_Main.instance.threader.GetRandom())
                    .Aggregate((min, nxt) => {
                        // Score = closeness times the sign of friendliness, minus seatIndex * 10;
                        // -friendScore is the same for both seats and cancels out. Since closeness
                        // stays in 0..1, a lower seatIndex always wins, and closeness only decides
                        // between equal indexes. Example: friendliness 0.5, seat A with closeness
                        // 0.2 and index 1 scores -10.3, seat B with 0.9 and index 2 scores -19.6,
                        // so A wins. Friendliness 0 counts as friendly.
                        var minClose = min.peopleClosenessScore * (friendScore < 0 ? -1 : 1) - friendScore - min.node.seatIndex * 10;
                        var nextClose = nxt.peopleClosenessScore * (friendScore < 0 ? -1 : 1) - friendScore - nxt.node.seatIndex * 10;
                        // On equal scores the earlier seat is kept, so the random shuffle above
                        // decides ties.
                        return minClose < nextClose ? nxt : min;
                    });
            }
            lock (this) {
                // Incremented on arrival and decremented in OnEndTask, so the global count
                // includes dudes walking to their seat.
                Dude_Main.totalDudesInClasses++;
                var best = GetBestSeat(dude.friendliness);
                if (best == null) {
                    dude.ForceEndTaskState();
                    return;
                }
                // Makes seats next to the newly taken one more attractive. 1.1 and 0.9090909
                // (about 1 / 1.1) cancel out, e.g. 0.1 -> 0.11 -> 0.1. This is exact only below
                // the clamp: a score of 1 stays 1, then drops to about 0.909.
                UpdateNearbySeats(best, 1.1f);
                dude.currentTask = best.node.task;
                best.dude = dude;
            }
        }
        public override void OnEndTask(Dude_Dude dude) {
            lock (this) {
                // One sent away on the way to its seat never sat, so it was still counted as on its way.
                if (actors.Remove(dude)) sittingDudes--; else dudesOnTheirWayCount--;
                Dude_Main.totalDudesInClasses--;
                StopTalking(dude);
                // The seat is found by its occupant, so a dude who never got a seat simply skips
                // this step.
                var seat = seats.Find(x => x.dude == dude);
                if (seat != null) {
                    UpdateNearbySeats(seat, 0.9090909f);
                    seat.dude = null;
                }
            }
        }
        /// <summary>
        /// Refuses once weight is negative. Otherwise it registers all three callbacks, reserves a
        /// slot and recomputes weight, so the last free slot closes the task at once.
        /// </summary>
        public override bool DudeWantsThisTask(Dude_Dude dude) {
            lock (this) {
                if (weight < 0) return false;
                RegisterDude(dude);
                dudesOnTheirWayCount++;
                RecalculateWeight();
                return true;
            }
        }
        public override void RegisterDude(Dude_Dude dude) {
            dude.OnStartTaskDelegate.Register(OnStartTask, true);
            dude.OnEndTaskDelegate.Register(OnEndTask, true);
            dude.OnReachTaskDelegate.Register(OnReachTask, true);
        }
        /// <summary>
        /// Kicks random seated dudes while actors outnumber capacity. excess starts at actors.Count
        /// + 1 and drops before each kick, so there are at most actors.Count kicks even if a kick
        /// does not shrink actors. Example: 25 actors and capacity 20 gives five kicks when each
        /// kick removes its dude.
        /// </summary>
        public override void Poke() {
            var excess = actors.Count + 1;
            while (capacity < actors.Count) {
                excess--;
                if (excess <= 0) break;
                Kick();
            }
            UpdateTalking();
        }

        /// <summary>
        /// Capacity never exceeds the seat count. Example: 30 people and 24 seats gives 24.
        /// </summary>
        public void UpdateClassroom(int peopleNumber) {
            capacity = Mathf.Min(peopleNumber, seats.Count);
            RecalculateWeight();
        }

        /// <summary>
        /// Only neighbours with a seatIndex at or below the changed seat's are adjusted. Scores are
        /// clamped to 0..1.
        /// </summary>
        private void UpdateNearbySeats(Seat s, float multiplier) {
            lock (seats) {
                foreach (var item in s.nearbySeats.Where(x => x.node.seatIndex <= s.node.seatIndex)) {
                    item.peopleClosenessScore = Mathf.Clamp(item.peopleClosenessScore * multiplier, 0, 1);
                }
            }
        }
        /// <summary>
        /// Dissolving gives both partners a normal task animation again before the pair is dropped.
        /// </summary>
        private void StopTalking(Dude_Dude dude) {
            lock (talkingDudes) {
                var previous = talkingDudes.Find(x => x.r_Dude == dude || x.l_Dude == dude);
                if (previous != null) previous.Dissolve(this);
                talkingDudes.Remove(previous);
            }
        }

        private void UpdateAnimation(Dude_Dude dude) {
            dude.SetAnimation(getTopAnimation, getBotAnimation, true);
        }

        /// <summary>
        /// Unlike the base version, this also caps by seat count. Example: capacity 10 and 8 seats
        /// gives weight -1 once actors plus dudes on their way reach 8.
        /// </summary>
        public override void RecalculateWeight() {
            lock (actors) {
                weight = (actors.Count + dudesOnTheirWayCount >= Mathf.Min(capacity, seats.Count)) ? -1 : 1;
            }
        }

        /// <summary>
        /// Besides the base reset, zeroes sittingDudes and closes the class through
        /// UpdateClassroom(0).
        /// </summary>
        public override void Reset() {
            _taskTopAnimationPool = null;
            _taskBotAnimationPool = null;
            dudesOnTheirWayCount = 0;
            actors.Clear();

            sittingDudes = 0;
            UpdateClassroom(0);
        }

        public override string GetType() {
            return "Class";
        }

        private void Kick() {
            // Shuffles occupied seats and ends the first occupant's task. It does nothing when no
            // seat is taken.
            using (var e = seats.Where(x => x.dude != null).OrderBy(x => { return UnityEngine.Random.Range(0f, 1f); }).GetEnumerator()) {
                if (e.MoveNext()) {
                    e.Current.dude.ForceEndTaskState();
                }
            }
        }

        private void UpdateTalking() {
            if (actors.Count <= 0) return;
            // Continues only when the draw is above 0.9, so most calls change nothing.
            if (Dude_Main.instance.threader.GetRandom() <= 0.9) return;

            // Keeps talking dudes (two per pair) near a tenth of the actors. Example: 40 actors
            // gives 4.0: with 2 pairs, 4 > 4 is false and a random actor is toggled; with 3 pairs,
            // 6 > 4 and a random pair breaks up. With no pairs this branch is never taken.
            if (talkingDudes.Count * 2 > actors.Count / 10f) {
                int rnd = Mathf.FloorToInt(Dude_Main.instance.threader.GetRandom() * talkingDudes.Count);
                talkingDudes[rnd].Dissolve(this);
                talkingDudes.RemoveAt(rnd);
            }
            else {
                int rnd = Mathf.FloorToInt(Dude_Main.instance.threader.GetRandom() * actors.Count);
                ToggleTalking(actors[rnd]);
            }
        }
        /// <summary>
        /// A dude already in a pair stops talking. Otherwise it tries its right neighbour first,
        /// then its left, and each neighbour is used only if it is not already in a pair.
        /// </summary>
        private void ToggleTalking(Dude_Dude dude) {
            var previous = talkingDudes.Find(x => x.r_Dude == dude || x.l_Dude == dude);
            if (previous != null) {
                previous.Dissolve(this);
                talkingDudes.Remove(previous);
            }
            else {
                Dude_Dude rightDude = null, leftDude;

                rightDude = GetDudeInDir(dude, dude.right.normalized);

                // The Find runs before the null check, so a null rightDude can match a pair entry
                // whose slot is null. The null check is what actually stops a pair being made with
                // nobody.
                previous = talkingDudes.Find(x => x.r_Dude == rightDude || x.l_Dude == rightDude);
                if (previous == null && rightDude != null) {
                    // The dude is passed as r, so it gets the talk-right animation toward the
                    // neighbour on its right, who gets talk-left.
                    previous = new TalkingClass(dude, rightDude, this);
                    talkingDudes.Add(previous);
                    return;
                }

                // Reached only when the right side gave no usable partner.
                leftDude = GetDudeInDir(dude, -dude.right.normalized);

                previous = talkingDudes.Find(x => x.r_Dude == leftDude || x.l_Dude == leftDude);
                if (previous == null && leftDude != null) {
                    // Here the left neighbour takes the right-talking role and the dude takes the
                    // left one.
                    previous = new TalkingClass(leftDude, dude, this);
                    talkingDudes.Add(previous);
                    return;
                }
            }
        }

        /// <summary>
        /// Only neighbours of the dude's own seat are checked, and the first one passing the test
        /// is returned in nearbySeats order.
        /// </summary>
        private Dude_Dude GetDudeInDir(Dude_Dude dude, Vector3 dir) {
            var seat = seats.Find(x => x.dude == dude);
            // The plane's normal is dir and it passes through the dude, so SameSide with dude.pos
            // + dir keeps only neighbours ahead of the dude along dir.
            var forwardPlane = new Plane(dir, dude.pos);
            if (seat != null && seat.nearbySeats != null)
                foreach (var item in seat.nearbySeats) {
                    var neighbour = item.dude;
                    if (neighbour != null) {
                        Vector3 delta = neighbour.pos - dude.pos;
                        // A neighbour counts when it is less than 1 unit along dir, less than 0.5
                        // units sideways, and on the dir side of the plane through the dude facing
                        // dir.
                        var distInDir = Vector3.Project(delta, dir).magnitude;
                        // Turning dir 90 degrees about the up axis gives the sideways axis in the
                        // horizontal plane.
                        var distFromDir = Vector3.Project(delta, Quaternion.AngleAxis(90, Vector3.up) * dir).magnitude;

                        if (
                            distInDir < 1 &&
                            distFromDir < 0.5f &&
                            forwardPlane.SameSide(neighbour.pos, dude.pos + dir)
                        ) {
                            return neighbour;
                        }
                    }
                }
            return null;
        }

        /// <summary>
        /// Remembers which dude talks right and which talks left.
        /// </summary>
        private class TalkingClass {
            public Dude_Dude l_Dude, r_Dude;
            /// <summary>
            /// Each partner gets a fresh random task animation and stops talking.
            /// </summary>
            public void Dissolve(ClassTask parent) {
                parent.UpdateAnimation(l_Dude);
                parent.UpdateAnimation(r_Dude);
            }
            public TalkingClass(Dude_Dude r, Dude_Dude l, ClassTask parent) {
                l_Dude = l;
                r_Dude = r;
                r.SetAnimation(Animation_Atlas.instance.talkRightTopAnimation, parent.getBotAnimation, true);
                l.SetAnimation(Animation_Atlas.instance.talkLeftTopAnimation, parent.getBotAnimation, true);
            }
        }

        /// <summary>
        /// One seat on a pathfinding node. It holds its occupant, the seats that count as its
        /// neighbours, and a closeness score used when choosing seats.
        /// </summary>
        public class Seat {
            public Dude_Main.PathfindingNode node;
            public Dude_Dude dude;
            public List<Seat> nearbySeats;
            public float peopleClosenessScore;

            public Seat(Dude_Main.PathfindingNode node) {
                this.node = node;
                this.dude = null;
                this.nearbySeats = new List<Seat>();
                // Every seat starts at 0.1. Neighbours sitting down or leaving multiply it by 1.1
                // or 0.9090909.
                peopleClosenessScore = 0.1f;
            }
        }
    }

    /*
     * SpawnTask
     */
    [Serializable]
    public class SpawnTask : Task {
        public int minSpawnDudeAmount;
        public int maxSpawnDudeAmount;

        /// <summary>
        /// Index into Dude_Main.instance.nodes, used as the node that new dudes spawn on.
        /// </summary>
        public int taskNode;

        public override void OnStartTask(Dude_Dude dude) {
            // do nothing
        }
        public override void OnEndTask(Dude_Dude dude) {
            // do nothing
        }

        /// <summary>
        /// A spawn point never takes dudes; its weight is fixed at -1.
        /// </summary>
        public override bool DudeWantsThisTask(Dude_Dude dude) {
            return false;
        }
        /// <summary>
        /// Spawns when the node is hidden (or visibility is ignored) and dudes are needed. Need
        /// means the global idle-actor flag, or a path from the node to a priority task with
        /// positive weight.
        /// </summary>
        public override void Poke() {
            var node = Dude_Main.instance.nodes[taskNode];
            // True when the node is not visible, or when spawning is allowed regardless of
            // visibility.
            var isNotInViewBox = !Dude_Renderer.instance.IsVisible(node.pos) || !Dude_Main.instance.onlySpawnDudesWhereNotVisible;
            var shouldSpawnDudes =
                Dude_Main.isNeedForIdleActors ||
                node.GetPaths().Any(x => {
                    Task t;
                    return Dude_Main.TryGetTask(x.task, out t) ?
                        t.isPriority && t.weight > 0 :
                        false;
                });

            if (isNotInViewBox && shouldSpawnDudes) {
                // Unity's integer Random.Range excludes its maximum, so the defaults 1 and 3 yield
                // 1 or 2.
                SpawnDudes(UnityEngine.Random.Range(minSpawnDudeAmount, maxSpawnDudeAmount));
            }
        }

        /// <summary>
        /// Does nothing until the navigation network is complete. It first tries one group of 2 to
        /// 4 and subtracts what spawned. Each of societies 0, 1 and 2 then gets up to the remaining
        /// amount. Example: amount 2 and a group of 3 leaves -1, so no single dudes spawn.
        /// </summary>
        public void SpawnDudes(int amount) {
            if (!Dude_Main.isNavNetworkComplete) return;
            amount -= TrySpawnGroup(2, 4);

            void SpawnDude(int societyIndex) {
                Dude_Main.instance.dudes.Add(new Dude_Dude(Dude_Main.instance.nodes[taskNode], societyIndex));
            }
            int TrySpawnGroup(int minGroupSize, int maxGroupSize) {
                // Forces groups to at least two dudes and keeps maxGroupSize no smaller than
                // minGroupSize.
                minGroupSize = Mathf.Max(minGroupSize, 2); maxGroupSize = Mathf.Max(minGroupSize, maxGroupSize);
                var node = Dude_Main.instance.nodes[taskNode];
                var tasks = node.GetPaths().Select(x => Dude_Main.GetTask(x.task)).Where(x => x != null).ToList();
                if (tasks.Count == 0) return 0;

                // Takes the first reachable task, in path order, with room for a minimal group.
                var task = tasks.Find(x => x.openSlots >= minGroupSize);
                if (task == null) return 0;

                var dudeGroup = new List<Dude_Dude>();

                // The random size is truncated to int and capped by the free slots. Example: a
                // draw of 3.7 with 3 open slots gives 3.
                var GroupSize = Mathf.Min(task.openSlots, (int)Dude_Main.instance.threader.GetRandom(minGroupSize, maxGroupSize));
                // A task that accepts any society gets a society from GetRandom(0f, 2f),
                // truncated.
                int societyIndex = task.societyIndex >= 0 ? task.societyIndex : (int)Dude_Main.instance.threader.GetRandom(0f, 2f);
                for (int i = 0; i < GroupSize; i++) { // spawn a group
                    var newDude = new Dude_Dude(node, societyIndex);
                    Dude_Main.instance.dudes.Add(newDude);
                    dudeGroup.Add(newDude);
                    // Each dude is already in the global dudes list before the task is asked. A
                    // refused dude stays spawned but is dropped from the group, and spawning
                    // stops.
                    if (!task.DudeWantsThisTask(newDude)) {
                        dudeGroup.RemoveAt(dudeGroup.Count - 1);
                        break;
                    }
                }
                // A refused first dude stays spawned on its own, like those of SpawnDude.
                if (dudeGroup.Count == 0) return 1;
                // The first dude leads and gets the task id directly; the rest become its group.
                // The Group is built for its constructor's effects and not kept here.
                var leader = dudeGroup[0];
                dudeGroup.RemoveAt(0);
                leader.currentTask = task.id;
                new Dude_Groups.Group(leader, dudeGroup);
                // Counts the leader too, so the caller subtracts the full number of dudes spawned
                // for the group.
                return dudeGroup.Count + 1;
            }
            // Spawns only if some path leads to a priority task with positive weight that is not a
            // Leave task and whose society matches or is -1.
            void TrySpawnDudes(int maxAmount, int societyIndex) {
                var paths = Dude_Main.instance.nodes[taskNode].GetPaths();
                bool dudesNeed = false;
                foreach (var path in paths) {
                    Task t;
                    if (Dude_Main.TryGetTask(path.task, out t) && t.isPriority)
                        if (t.societyIndex == societyIndex || t.societyIndex == -1)
                            if (t.weight > 0 && t.GetType() != "Leave") {
                                dudesNeed = true;
                                break;
                            }
                }
                if (dudesNeed) {
                    for (int i = 0; i < maxAmount; i++) {
                        SpawnDude(societyIndex);
                    }
                }
            }

            TrySpawnDudes(amount, 0);
            TrySpawnDudes(amount, 1);
            TrySpawnDudes(amount, 2);
        }

        public override string GetType() {
            return "Spawn";
        }
        /// <summary>
        /// Fixed at -1, so this task is never chosen.
        /// </summary>
        public override void RecalculateWeight() {
            weight = -1;
        }

        public SpawnTask() {
            minSpawnDudeAmount = 1;
            maxSpawnDudeAmount = 3;
            capacity = 0;
            isPriority = false;
            weight = -1;
            name = "Spawn point";
            range = -1;
        }
    }

    /*
     * Leave Task
     */
    [Serializable]
    public class LeaveTask : Task {
        /// <summary>
        /// Reaching an exit removes the dude through Kill.
        /// </summary>
        public override void OnStartTask(Dude_Dude dude) {
            dude.Kill(false);
        }
        public override void OnEndTask(Dude_Dude dude) {
            // do nothing
        }

        /// <summary>
        /// Always accepts and reserves no slot, so capacity 0 and the on-their-way count play no
        /// part here.
        /// </summary>
        public override bool DudeWantsThisTask(Dude_Dude dude) {
            RegisterDude(dude);
            return true;
        }
        public override void Poke() {

        }

        /// <summary>
        /// A small, constant, positive weight.
        /// </summary>
        public override void RecalculateWeight() {
            weight = 0.01f;
        }

        public override string GetType() {
            return "Leave";
        }

        public LeaveTask() {
            capacity = 0;
            isPriority = false;
            weight = 0.01f;
            name = "Exit point";
            range = 0;
        }
    }

    /*
     * circle task
     */
    [Serializable]
    public class CircleTask : Task {
        public float minTime = 10, maxTime = 20;

        /// <summary>
        /// Time = minTime + draw * (maxTime - minTime). With the constructor's 10 and 120 and a
        /// draw of 0.5, that is 65.
        /// </summary>
        public override void OnStartTask(Dude_Dude dude) {
            lock (this) {
                dudesOnTheirWayCount--;
                actors.Add(dude);
                RecalculateWeight();
                UpdateAnimations();
                MakeDudesFaceCenter();

                // Every actor's animation and position is reset each time someone joins, because
                // both depend on how many are present.
                SetDudeTaskTime(dude, minTime + Dude_Main.instance.threader.GetRandom() * (maxTime - minTime));
            }
        }
        public override void OnEndTask(Dude_Dude dude) {
            lock (this) {
                actors.Remove(dude);
                RecalculateWeight();
                UpdateAnimations();
            }
        }

        public override bool DudeWantsThisTask(Dude_Dude dude) {
            lock (this) {
                if (weight < 0) return false;
                RegisterDude(dude);
                dudesOnTheirWayCount++;
                RecalculateWeight();
                return true;
            }
        }
        public override void Poke() {
            // Pulls actors out whenever their node has a path to a priority task with positive
            // weight. Stepping i and j back keeps the scan correct when ending a dude removes it
            // from actors through OnEndTask.
            CheckForPriorityTasks();
            void CheckForPriorityTasks() {
                for (int i = actors.Count, j = 0; j < i; j++) {
                    var dude = actors[j];
                    if (dude.currentNode.GetPaths().Any(x => { var t = Dude_Main.GetTask(x.task); return t != null && (t.isPriority && t.weight > 0); })) {
                        dude.ForceEndTaskState();
                        i--;
                        j--;
                    }
                }
            }
        }
        private void UpdateAnimations() {
            if (_taskTopAnimationPool == null) _taskTopAnimationPool = Animation_Atlas.instance.GetTaskAnimationsFromString(taskTopAnimations);
            foreach (var actor in actors) {
                // All actors share one top animation, chosen by group size and capped at the end
                // of the pool. Example: 3 actors and a 2-entry pool use entry 1. The bottom
                // animation is drawn separately for each actor.
                actor.SetAnimation(_taskTopAnimationPool[Mathf.Min(actors.Count - 1, _taskTopAnimationPool.Count - 1)].anim, getBotAnimation, true);
            }
        }
        private void MakeDudesFaceCenter() {
            if (actors.Count <= 0) return;

            if (actors.Count > 1) {
                // Spots are spread by capacity, not by how many are present. Capacity 3 gives 0,
                // 120 and 240 degrees on a unit circle around each actor's node.
                var angle = 360f / capacity;
                var counter = 0;
                actors.ForEach(x => { x.pos = x.currentNode.pos + new Vector3(Mathf.Sin(angle * counter * Mathf.Deg2Rad), 0, Mathf.Cos(angle * counter * Mathf.Deg2Rad)); counter++; });

                Vector3 center = actors[0].currentNode.pos;
                actors.ForEach(x => { center += x.pos; });
                // The sum starts with the node position, so dividing by count + 1 averages the
                // node with every actor.
                center /= actors.Count + 1;

                actors.ForEach(x => { x.LookAt(center); });
            }
            else {
                // A lone actor stands on the node and turns to the node's rotation minus 90.
                actors[0].goalRot = actors[0].currentNode.rot - 90;
                actors[0].pos = actors[0].currentNode.pos;
            }
        }

        public override string GetType() {
            return "Circle";
        }

        public override void RecalculateWeight() {
            lock (actors) {
                // Full gives -1. A task with someone already in it gets 2, an empty one 1, so
                // partly filled tasks draw dudes first. Example: capacity 3, 1 actor and none on
                // the way gives 2; 2 actors and 1 on the way gives -1.
                weight = (actors.Count + dudesOnTheirWayCount >= capacity) ? -1 : (actors.Count >= 1 ? 2 : 1);
            }
        }
        public CircleTask() {
            minTime = 10;
            maxTime = 120;
            capacity = 3;
            isPriority = false;
            weight = 1;
            name = "new Circle task";
            range = 50;
        }
    }

    /*
     * line task
     */
    [Serializable]
    public class LineTask : Task {
        public float minTime = 10, maxTime = 20;

        public override void OnStartTask(Dude_Dude dude) {
            lock (this) {
                dudesOnTheirWayCount--;
                actors.Add(dude);
                RecalculateWeight();
                // Faces the node's rotation minus 90, the same rule a lone Circle actor uses.
                dude.goalRot = dude.currentNode.rot - 90;
                UpdateAnimations();
                UpdatePositions();

                SetDudeTaskTime(dude, minTime + Dude_Main.instance.threader.GetRandom() * (maxTime - minTime));
            }
        }
        public override void OnEndTask(Dude_Dude dude) {
            lock (this) {
                actors.Remove(dude);
                RecalculateWeight();
                UpdatePositions();
                UpdateAnimations();
            }
        }

        public override bool DudeWantsThisTask(Dude_Dude dude) {
            lock (this) {
                if (weight < 0) return false;
                RegisterDude(dude);
                dudesOnTheirWayCount++;
                RecalculateWeight();
                return true;
            }
        }
        public override void Poke() {
            CheckForPriorityTasks();
            void CheckForPriorityTasks() {
                for (int i = actors.Count, j = 0; j < i; j++) {
                    var dude = actors[j];
                    if (dude.currentNode.GetPaths().Any(x => { var t = Dude_Main.GetTask(x.task); return t != null && (t.isPriority && t.weight > 0); })) {
                        dude.ForceEndTaskState();
                        i--;
                        j--;
                    }
                }
            }
        }
        private void UpdateAnimations() {
            if (_taskTopAnimationPool == null) _taskTopAnimationPool = Animation_Atlas.instance.GetTaskAnimationsFromString(taskTopAnimations);
            if (actors.Count == 1) {
                // Pool entry 0 is the solo pose.
                actors[0].SetAnimation(_taskTopAnimationPool[0].anim, getBotAnimation, true);
            }
            else if (actors.Count == 2) {
                // A pair uses entries 2 and 1, so the pool needs at least three entries once two
                // dudes share the line.
                actors[0].SetAnimation(_taskTopAnimationPool[2].anim, getBotAnimation, true);
                actors[1].SetAnimation(_taskTopAnimationPool[1].anim, getBotAnimation, true);
            }
            else if (actors.Count > 2) {
                Debug.LogError("Error, dont know what to do when there are more thant 2 dudes doing a line task! (kicking all out just in case)");
                // actors[0] is forced out once for each actor present when the loop begins.
                for (int i = actors.Count, j = 0; j < i; j++) {
                    actors[0].ForceEndTaskState();
                }
            }
        }
        private void UpdatePositions() {
            if (actors.Count == 1) {
                actors[0].pos = actors[0].currentNode.pos;
            }
            else if (actors.Count == 2) {
                // The first dude steps 0.4 to 1 along the node's right vector and the second the
                // same range the opposite way, so the pair stands apart.
                actors[0].pos = actors[0].currentNode.pos + actors[0].currentNode.right * Dude_Main.instance.threader.GetRandom(0.4f, 1f);
                actors[1].pos = actors[1].currentNode.pos + -actors[1].currentNode.right * Dude_Main.instance.threader.GetRandom(0.4f, 1f);
            }
        }

        public override string GetType() {
            return "Line";
        }

        public override void RecalculateWeight() {
            lock (actors) {
                // Same rule as CircleTask: -1 when full, 2 with someone present, otherwise 1.
                // Capacity 2 closes after the second reservation.
                weight = (actors.Count + dudesOnTheirWayCount >= capacity) ? -1 : (actors.Count >= 1 ? 2 : 1);
            }
        }
        public LineTask() {
            minTime = 10;
            maxTime = 120;
            capacity = 2;
            isPriority = false;
            weight = 1;
            name = "new Line task";
            range = 50;
        }
    }

    /*
     * Animation Task
     */
    [Serializable]
    public class AnimationTask : Task {
        /// <summary>
        /// One step in a named animation graph. next lists the names of possible following steps.
        /// </summary>
        [Serializable]
        public class Anim {
            [Header("Settings")]
            public string name = "New_Animation";
            public Vector3 pos = Vector3.zero;
            public float rot;
            public float time = 100; //seconds
            [Header("Animations")]
            public string topAnim = "";
            public string botAnim = "";
            [Header("Next")]
            public List<string> next = new List<string>();
        }

        public List<Anim> animations;
        public bool open = false;

        public Anim GetNextAnimation(Anim currentAnimation) {
            // Picks one name from next uniformly. If no animation has that name, it logs an error
            // and falls back to the first animation.
            string nextAnimation = currentAnimation.next[(int)(Dude_Main.instance.threader.GetRandom() * currentAnimation.next.Count)];
            foreach (var item in animations) {
                if (item.name == nextAnimation) return item;
            }
            Debug.LogError("Animation " + nextAnimation + " not found!");
            return animations[0];
        }

        /// <summary>
        /// No weight change is needed: one reservation turns into one actor, so actors plus dudes
        /// on their way stay the same.
        /// </summary>
        public override void OnStartTask(Dude_Dude dude) {
            lock (this) {
                actors.Add(dude);
                dudesOnTheirWayCount--;
            }
        }
        public override void OnEndTask(Dude_Dude dude) {
            lock (this) {
                actors.Remove(dude);
                // The dude is reset before the slot is released and weight is recomputed.
                dude.Reset();
                RecalculateWeight();
            }
        }

        public override bool DudeWantsThisTask(Dude_Dude dude) {
            lock (this) {
                if (weight < 0) return false;
                RegisterDude(dude);
                dudesOnTheirWayCount++;
                RecalculateWeight();
                return true;
            }
        }
        public override void Poke() {
            // Once SetOpen(false) has closed the task, anyone still performing it is forced to
            // end.
            if (!open && actors.Count > 0) {
                for (int i = 0; i < actors.Count; i++) {
                    actors[0].ForceEndTaskState();
                }
            }
        }

        public void SetOpen(bool value) {
            this.open = value;
            // Open allows one dude at a time, closed allows none; weight follows at once.
            capacity = open ? 1 : 0;
            RecalculateWeight();
        }

        private void UpdateAnimation(Dude_Dude dude) {
            dude.SetAnimation(getTopAnimation, getBotAnimation, true);
        }

        public override void RecalculateWeight() {
            lock (actors) {
                // A closed task is always -1. An open one uses the same full, occupied or empty
                // rule as the Line and Circle tasks.
                weight = open ? ((actors.Count + dudesOnTheirWayCount >= capacity) ? -1 : (actors.Count >= 1 ? 2 : 1)) : -1;
            }
        }

        public override string GetType() {
            return "Animation";
        }

        /// <summary>
        /// Starts closed with weight -1, so DudeWantsThisTask refuses every dude until
        /// SetOpen(true).
        /// </summary>
        public AnimationTask() {
            capacity = 1;
            isPriority = true;
            weight = -1;
            name = "Animation task";
            range = 300;
            animations = new List<Anim>();
            open = false;
        }
    }
}
