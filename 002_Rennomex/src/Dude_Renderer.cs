/*
 * Draws pooled character models for the simulation's people and offers visibility tests other code
 * can call. Each frame, Update rebuilds four widened frustum side planes from the render camera
 * and flags which custom cull planes apply. It then walks the LinkedDude chain that starts at
 * Dude_Main.instance.renderDudes, positioning each model, and finally stores the camera position
 * and its raycast hit point. IsVisible and GetSqrDistanceToCamera read these stored positions.
 * Models come from three pools, one per societyIndex 0, 1 and 2, and LinkedDude.RemoveThis hands
 * them back.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using UnityEngine.UI;

public class Dude_Renderer : MonoBehaviour {
    /// <summary>
    /// Set in Awake; the pool factory lambdas and LinkedDude reach this object through it.
    /// </summary>
    public static Dude_Renderer instance;

    [Header("Refrences")]
    public Camera renderCamera;
    public GameObject actorPrefab, educatorPrefab, workerPrefab;
    public Transform actorsSceneParent;
    public Canvas mainCanvas;

    [Header("Settings")]
    public float visibilityCameraAngleHorOffset = 10f;
    public float visibilityCameraAngleVerOffset = 10f;
    /// <summary>
    /// How far behind the camera, along its back direction, the shared apex of the four frustum
    /// planes sits.
    /// </summary>
    public float renderCameraNegative = 5f;
    /// <summary>
    /// Factor that pushes each far frustum corner away from the frustum's centre point, so culling
    /// is slightly looser than the real view.
    /// </summary>
    public float cameraFrustrumMultiplier = 1.1f;
    public float smoothValue = 0.1f;

    [Header("Peformance")]
    public List<PlaneHelper> cullPlanes = new List<PlaneHelper>();
    /// <summary>
    /// Height of the floor boundary used by floor culling; a value of -1 turns floor culling off.
    /// </summary>
    public float otherFloorCullPlane = 10f;
    /// <summary>
    /// Floor culling only applies beyond this distance, so people within it are never culled for
    /// being on another floor.
    /// </summary>
    public float otherFloorRepelMinimalDistance = 20f;
    public float maxDistanceFromCamera = 100f;
    public float farDistance = 500f;
    public bool doFrustrumCulling = true;
    public bool doPlaneCulling;
    public bool doFloorCulling;

    /// <summary>
    /// Side planes rebuilt every Update; there is no near or far plane.
    /// </summary>
    Plane[] frustrumPlanes = new Plane[4];
    Vector3 lastCameraPosition = Vector3.zero;
    Vector3 cameraViewPosition = Vector3.zero;
    Vector3 cameraPosition = Vector3.zero;
    [HideInInspector]
    public int renderedDudesCount;

    private void Awake() {
        // Must run before prewarming, because each pool's create lambda reads instance for its
        // prefab and parent.
        instance = this;
        // Prewarming instantiates every object up front and returns it to the pool, which
        // deactivates it.
        studentPool.PrewarmPool(10000);
        educatorPool.PrewarmPool(5000);
        workerPool.PrewarmPool(20);
    }

    /// <summary>
    /// Runs cheapest checks first: distance, then enabled cull planes, floor, and frustum. Example
    /// of the floor check with defaults: camera at y 12, point at y 5 and 30 units away; 30 exceeds
    /// 20, the camera is above 10 and the point below, so it returns false.
    /// </summary>
    public bool IsVisible(Vector3 pos) {
        // Squared distances avoid a square root; the limits are squared to match.
        float sqrDist = (pos - lastCameraPosition).sqrMagnitude;
        if (sqrDist > maxDistanceFromCamera * maxDistanceFromCamera) return false;
        if (doPlaneCulling) {
            if (cullPlanes.Exists((x) => {
                if (!x.inUse) return false;
                // A plane culls the point when it lies on the opposite side from the camera.
                return !x.plane.SameSide(lastCameraPosition, pos);
            })) {
                return false;
            }
        }
        if (doFloorCulling) {
            if (otherFloorCullPlane != -1) {
                if (sqrDist > otherFloorRepelMinimalDistance * otherFloorRepelMinimalDistance) {
                    bool aboveFloor = lastCameraPosition.y >= otherFloorCullPlane;
                    if (pos.y >= otherFloorCullPlane != aboveFloor) {
                        return false;
                    }
                }
            }
        }
        if (doFrustrumCulling) {
            if (!IsPointInCameraFrustrum(pos)) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The camera is the inside reference, so plane normal direction and corner winding do not
    /// matter.
    /// </summary>
    public bool IsPointInCameraFrustrum(Vector3 p) {
        foreach (var plane in frustrumPlanes) {
            if (!plane.SameSide(lastCameraPosition, p)) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Distance is the smaller of the distance to the camera and to the point the camera looks at,
    /// taken from the last raycast hit.
    /// </summary>
    public float GetSqrDistanceToCamera(Vector3 pos) {
        return Mathf.Min((pos - cameraPosition).sqrMagnitude, (pos - cameraViewPosition).sqrMagnitude);
    }

    protected FastObjectPool<GameObject> studentPool = new FastObjectPool<GameObject>(() => {
        // New objects appear at (100, 100, 100) under actorsSceneParent; take and return only
        // toggle active state.
        return Instantiate(instance.actorPrefab, Vector3.one * 100, Quaternion.identity, instance.actorsSceneParent);
    }, (x) => {
        x.SetActive(true);
    }, (x) => {
        x.SetActive(false);
    }, (x) => {
        Destroy(x);
    });

    protected FastObjectPool<GameObject> educatorPool = new FastObjectPool<GameObject>(() => {
        return Instantiate(instance.educatorPrefab, Vector3.one * 100, Quaternion.identity, instance.actorsSceneParent);
    }, (x) => {
        x.SetActive(true);
    }, (x) => {
        x.SetActive(false);
    }, (x) => {
        Destroy(x);
    });

    protected FastObjectPool<GameObject> workerPool = new FastObjectPool<GameObject>(() => {
        return Instantiate(instance.workerPrefab, Vector3.one * 100, Quaternion.identity, instance.actorsSceneParent);
    }, (x) => {
        x.SetActive(true);
    }, (x) => {
        x.SetActive(false);
    }, (x) => {
        Destroy(x);
    });

    [Serializable]
    public class PlaneHelper {
        /// <summary>
        /// Used only on first access to plane; editing them later has no effect unless
        /// planeHasBeenCreated is cleared.
        /// </summary>
        public Vector3 normal, position;
        [HideInInspector]
        public bool inUse;
        [HideInInspector]
        public bool planeHasBeenCreated;
        private Plane _plane;
        public Plane plane {
            get {
                if (!planeHasBeenCreated) {
                    _plane = new Plane(normal, position);
                    planeHasBeenCreated = true;
                }
                return _plane;
            }
            set {
                _plane = value;
                planeHasBeenCreated = true;
            }
        }

        /// <summary>
        /// Both constructors overwrite this initial 50 with 0.
        /// </summary>
        public float minimalCameraDistanceFromPlane = 50;
        public PlaneHelper(Plane p) {
            _plane = p;
            planeHasBeenCreated = true;
            minimalCameraDistanceFromPlane = 0f;
        }
        public PlaneHelper() {
            minimalCameraDistanceFromPlane = 0f;
        }

        /// <summary>
        /// Draws a red line from the world origin to either position or the plane point nearest t.
        /// </summary>
        public void ShowDebug(Color c, Color c1, Transform t = null) {
            Debug.DrawLine(Vector3.zero, t == null ? position : plane.ClosestPointOnPlane(t.position), Color.red);
            HelpfulMethods.DrawPlane(t == null ? position : plane.ClosestPointOnPlane(t.position), normal, c, c1);
        }
    }

    public void Update() {
        void SetupFrustrumPlanes() {
            Vector3[] corners = new Vector3[4];
            // Corners come back in camera-local space at distance 30; TransformVector turns them
            // into world-space offsets.
            renderCamera.CalculateFrustumCorners(new Rect(0, 0, 1, 1), 30f, Camera.MonoOrStereoscopicEye.Mono, corners);

            // Adding the camera position five times and dividing by 5 gives the centroid of the
            // camera and its four far corners.
            Vector3 centerPos = renderCamera.transform.TransformVector(corners[0])
                + renderCamera.transform.TransformVector(corners[1])
                + renderCamera.transform.TransformVector(corners[2])
                + renderCamera.transform.TransformVector(corners[3])
                + renderCamera.transform.position * 5f;
            centerPos /= 5f;

            for (int i = 0; i < 4; i++) {
                // Pairs each corner with the previous one, wrapping 0 to 3, so the four planes are
                // the four sides.
                int secondPoint = i - 1;
                if (secondPoint <= -1) {
                    secondPoint += 4;
                }
                Vector3 point1 = renderCamera.transform.position + renderCamera.transform.TransformVector(corners[i]);
                Vector3 point2 = renderCamera.transform.position + renderCamera.transform.TransformVector(corners[secondPoint]);
                Vector3 closestPoint = renderCamera.transform.position - renderCamera.transform.forward * renderCameraNegative;

                // Scales each corner's distance from the centre by cameraFrustrumMultiplier; with 1.1
                // it is pushed 10% outward, widening the frustum.
                Vector3 newPoint1 = (point1 - centerPos) * cameraFrustrumMultiplier + centerPos;
                Vector3 newPoint2 = (point2 - centerPos) * cameraFrustrumMultiplier + centerPos;
                Vector3 newClosestPoint = closestPoint;

                Plane p = new Plane(newPoint1, newPoint2, newClosestPoint);

                frustrumPlanes[i] = p;

                Debug.DrawLine(closestPoint, newPoint1);
                Debug.DrawLine(closestPoint, newPoint2);
                Debug.DrawLine(newPoint2, newPoint1);

                Debug.DrawLine((newPoint1 + newPoint2 + newClosestPoint) / 3f, (newPoint1 + newPoint2 + newClosestPoint) / 3f + p.normal, Color.blue);
            }
        }
        SetupFrustrumPlanes();

        cullPlanes.ForEach((x) => {
            // A cull plane is active only while the camera is at least
            // minimalCameraDistanceFromPlane on its normal side.
            x.inUse = ((x.plane.GetDistanceToPoint(renderCamera.transform.position)) >= x.minimalCameraDistanceFromPlane);
        });
        RenderDudes();
        cameraPosition = renderCamera.transform.position;
        // Without a hit, cameraViewPosition keeps its previous value.
        if (Physics.Raycast(cameraPosition, renderCamera.transform.forward, out var hit)) {
            cameraViewPosition = hit.point;
        }
        // Stored last, so IsVisible calls made before this point in a frame compare against the
        // previous frame's camera.
        lastCameraPosition = renderCamera.transform.position;
    }

    /// <summary>
    /// Walks from the newest node back through Previous. It does not call IsVisible, so
    /// renderedDudesCount counts every processed node.
    /// </summary>
    public void RenderDudes() {
        renderedDudesCount = 0;
        LinkedDude ld = Dude_Main.instance.renderDudes;

        int visited = 0;
        for (; ld != null; ld = ld.Previous) {
            visited++;
            // The counter rises before the check, so at most 10999 nodes are processed; nodes with
            // no dude still count.
            if (visited >= 11000) {
                Debug.Log("11k renders reached, returning");
                return;
            }
            if (ld.dude == null) continue;
            // A model is fetched only on a node's first render and kept until RemoveThis.
            if (ld.renderWhole == null) {
                if (ld.dude.societyIndex == 0)
                    ld.renderWhole = studentPool.TakeFromPool();
                if (ld.dude.societyIndex == 1)
                    ld.renderWhole = educatorPool.TakeFromPool();
                if (ld.dude.societyIndex == 2)
                    ld.renderWhole = workerPool.TakeFromPool();
                // The prefabs need a MeshRenderer on child 0 for the top and child 1 for the
                // bottom.
                ld.renderTop = ld.renderWhole.transform.GetChild(0).GetComponent<MeshRenderer>();
                ld.renderBot = ld.renderWhole.transform.GetChild(1).GetComponent<MeshRenderer>();
                Animation_Atlas.instance.SetUpDudeAnimations(ld.dude);
            }
            // Eases the shown position toward the simulated one by smoothValue each frame.
            ld.smoothPos = Vector3.Slerp(ld.smoothPos, ld.dude.pos, smoothValue);
            Vector3 offset = Vector3.zero;
            if (ld.dude.botAnim[0].anim.name == "walk_bot") {
                // Walking bob of 0.1 units amplitude; 25 rad/s gives a period of about 0.25
                // seconds.
                offset = Vector3.up * (0.1f * Mathf.Cos(Time.time * 25f));
            }
            ld.renderWhole.transform.position = ld.smoothPos + offset;
            ld.renderWhole.transform.rotation = Quaternion.LookRotation(ld.dude.forward);
            renderedDudesCount++;
        }
    }

    public class LinkedDude {
        public LinkedDude Next, Previous;
        public Dude_Dude dude;

        public GameObject renderWhole;
        public MeshRenderer renderBot, renderTop;
        public Vector3 smoothPos;

        public void RemoveThis() {
            if (renderWhole != null) {
                if (dude.societyIndex == 0)
                    Dude_Renderer.instance.studentPool.PutBackToPool(renderWhole);
                if (dude.societyIndex == 1)
                    Dude_Renderer.instance.educatorPool.PutBackToPool(renderWhole);
                if (dude.societyIndex == 2)
                    Dude_Renderer.instance.workerPool.PutBackToPool(renderWhole);
            }

            // renderDudes points at the newest node; removing it moves that reference to the older
            // neighbour, or the newer one if none exists.
            if (Dude_Main.instance.renderDudes == this) {
                if (Previous != null) {
                    Dude_Main.instance.renderDudes = Previous;
                } else {
                    Dude_Main.instance.renderDudes = Next;
                }
            }
            // The removed node keeps its own links and renderWhole; only its neighbours are
            // rewired.
            if (Previous != null) Previous.Next = Next;
            if (Next != null) Next.Previous = Previous;
        }
        /// <summary>
        /// Uses only Dude_Main's list, not this node. It needs renderDudes to be non-null and
        /// appends the new node after it as the new newest entry.
        /// </summary>
        public LinkedDude AddToList(Dude_Dude dude) {
            LinkedDude activeld = Dude_Main.instance.renderDudes;
            LinkedDude newld = new LinkedDude(dude);
            if (activeld.Next != null) {
                // Logged when the current head already has a newer node; that link is overwritten
                // anyway.
                Debug.Log("AAA");
            }
            activeld.Next = newld;
            newld.Previous = activeld;

            Dude_Main.instance.renderDudes = newld;
            return newld;
        }
        public LinkedDude(Dude_Dude dude) {
            this.dude = dude;
            // Starting at the real position keeps a new model from sliding in from elsewhere.
            this.smoothPos = dude.pos;
        }
    }
}
