/*
 * Holds the formation settings as a singleton and defines groups of Dude_Dude agents. A Group ties
 * one controller to its followers and gives each follower a GroupWrapper with a fixed offset on a
 * fan of angles around the controller. GetWorldPosition turns that offset by the controller's
 * current heading and adds the controller's position to give the follower's target. Dissolve
 * clears every wrapper and hands each follower the controller's node and task.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Dude_Groups : MonoBehaviour
{
    public static Dude_Groups instance;

    [Header("Group formation")]
    public float groupStartAngle = 80;
    public float groupEndAngle = 280;
    [HideInInspector]
    public float groupAngleDelta { get { return Mathf.Abs(groupEndAngle - groupStartAngle); } }
    public float groupAngleRandom = 10;
    public float groupDistanceFromController = 1;
    public float groupDistanceFromControllerRandom = 0.2f;

    void Awake()
    {
        if (instance != null)
            Debug.LogError("There should only be one Dude_Groups!");

        instance = this;
    }

    public class Group
    {
        public int task;
        public Dude_Dude controller;
        public Dude_Dude[] followers;

        public void Dissolve()
        {
            // Locks on the group, while GetWorldPosition locks on the controller.
            lock (this) 
            {
                foreach (var item in followers)
                {
                    item.group = null;
                    item.currentNode = controller.currentNode;
                    item.currentTask = controller.currentTask;
                }
                controller.group = null;
            }
        }

        /// <summary>
        /// Follower i sits at an angle of start plus delta / count times i from the controller's
        /// forward, jittered by the angle random, at the controller distance plus jitter; the
        /// offset is kept unturned (as for heading 0) and GetWorldPosition turns it.
        /// </summary>
        Vector3 GenerateGroupDirection(int i)
        {
            // With 4 followers and angles 80 to 280, the base angles are 80, 130, 180 and 230, so
            // the end angle itself is never reached.
            return Quaternion.AngleAxis(instance.groupStartAngle + instance.groupAngleDelta / followers.Length * i + instance.groupAngleRandom * Dude_Main.instance.threader.GetRandom(-1f, 1f), Vector3.up) * Vector3.forward * (instance.groupDistanceFromController + instance.groupDistanceFromControllerRandom * Dude_Main.instance.threader.GetRandom(-1f, 1f));
        }

        /// <summary>
        /// Every follower and the controller receive their wrappers before any ForceGroupState
        /// call, and the controller is forced last.
        /// </summary>
        public Group(Dude_Dude controller, List<Dude_Dude> followers)
        {
            this.controller = controller;
            this.followers = followers.ToArray();
            for (int i = 0; i < this.followers.Length; i++)
                followers[i].group = new GroupWrapper(GenerateGroupDirection(i), this);
            controller.group = new GroupWrapper(this);
            foreach (var item in followers) 
                item.ForceGroupState();

            controller.ForceGroupState();
        }
    }

    public class GroupWrapper
    {
        public Vector3 toController;
        public bool isController;

        public Group group;

        public GroupWrapper(Vector3 toController, Group group)
        {
            this.toController = toController;
            this.group = group;
            isController = false;
        }
        /// <summary>
        /// Controller wrapper: toController stays zero and isController marks it.
        /// </summary>
        public GroupWrapper(Group group)
        {
            isController = true;
            this.group = group;
        }

        public Vector3 GetWorldPosition()
        {
            lock (group.controller)
            {
                // The heading is the signed angle from world forward to the controller's forward
                // about up, wrapped to 0–360. A controller facing +x gives 90°, turning an offset
                // of (0,0,1) into (1,0,0).
                return Quaternion.AngleAxis(Mathf.Repeat(Vector3.SignedAngle(Vector3.forward, group.controller.forward, Vector3.up), 360), Vector3.up) * toController + group.controller.pos;
            }
        }
    }
}
