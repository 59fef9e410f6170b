/*
 * Plays the main camera through a list of takes set in the inspector. Each take pairs a camera
 * animation clip with building visibility, sign visibility, culling flags and a wall fade
 * distance. Update counts down the current take only while Incoming_Data reports a negative camera
 * range, and pauses the clip otherwise. When the time runs out it picks a new take by weighted
 * random choice, avoiding the current one, and SetCameraTake applies all of that take's settings.
 * Holding Shift with a take's key jumps to that take, and Shift with the switch key toggles a
 * free-flying camera that suspends takes.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Camera_Main : MonoBehaviour
{
    [Header("Data")] 
    //this will be set in inspector
    public List<CameraTake> cameraTakes = new List<CameraTake>();

    [Header("Read only")]
    public string currentTake;
    
    [Header("Refrences")]
    public GameObject secondFloor;
    public GameObject firstFloorTallWalls;
    public GameObject secondFloorTallWalls;
    public GameObject secondFloorRoof;
    public Animation cameraAnimation;
    public Material tallWallMaterial;
    public GameObject[] groundSigns;
    public GameObject[] sideSigns;

    [Header("Testing")]
    public KeyCode freeCameraSwitchKey;
    public float freeCamSpeed;
    public float freeCamDamp;
    private bool doingFreeCamera;
    private Vector3 freeCamVelocity;
    
    [HideInInspector]
    public CameraTake current;

    /// <summary>
    /// Ids follow list position, so after Awake a take's id equals its index in cameraTakes.
    /// </summary>
    private void Awake()
    {
        for (int i = 0; i < cameraTakes.Count; i++)
        {
            cameraTakes[i].id = i;
        }
    }

    //chose and play random take
    private float timeLeft;
    
    private void Update()
    {
        if (doingFreeCamera)
        {
            DoFreeCamera();
            return;
        }

        // A non-negative camera range freezes the countdown, and the next line sets the clip speed
        // to 0 so the shot holds its current frame.
        bool isTakeRunning = Incoming_Data.instance.currentCameraRange < 0;
        if (isTakeRunning) timeLeft -= Time.deltaTime;

        // The clip is null until the first take is set, so this check guards the indexer.
        if (cameraAnimation.clip != null) cameraAnimation[cameraAnimation.clip.name].speed = isTakeRunning ? 1 : 0;

        // timeLeft starts at 0, so the first Update already picks and starts a take.
        if (timeLeft <= 0) SetCameraTake(GetWeightedRandomCameraTake());

        if (Input.GetKey(KeyCode.LeftShift))
        {
            foreach (var cameraTake in cameraTakes)
            {
                if (Input.GetKeyDown(cameraTake.debugKeyCodeToHopToThisTake)) SetCameraTake(cameraTake);
            }
        }

        // Entering free mode here returns early from the next frames; the same Shift plus key
        // combination checked in DoFreeCamera leaves it again.
        if (Input.GetKeyDown(freeCameraSwitchKey) && Input.GetKey(KeyCode.LeftShift))
        {
            doingFreeCamera = true;
        }
    }

    /// <summary>
    /// Yaw and pitch in degrees; they start at zero and are kept between free-camera sessions
    /// rather than read from the camera.
    /// </summary>
    private float yRotation;
    private float xRotation;
    private void DoFreeCamera()
    {
        // Stopped every frame so the take's clip no longer drives the camera transform.
        cameraAnimation.Stop();
        Camera.main.fieldOfView = 90;
        if (Input.GetKeyDown(freeCameraSwitchKey) && Input.GetKey(KeyCode.LeftShift)) doingFreeCamera = false;
        // Leaving free mode starts a fresh random take at its beginning.
        if(!doingFreeCamera) SetCameraTake(GetWeightedRandomCameraTake());

        // The velocity is divided by freeCamDamp each frame; with 1.1 it keeps about 91% per
        // frame, so movement glides to a stop.
        freeCamVelocity /= freeCamDamp;

        float speed = freeCamSpeed;
        // Shift doubles the speed, and it is also the modifier for the mode toggle.
        if (Input.GetKey(KeyCode.LeftShift)) speed *= 2;

        if (Input.GetKey(KeyCode.W)) freeCamVelocity += Camera.main.transform.forward * speed * Time.deltaTime;
        if (Input.GetKey(KeyCode.S)) freeCamVelocity -= Camera.main.transform.forward * speed * Time.deltaTime;
        if (Input.GetKey(KeyCode.D)) freeCamVelocity += Camera.main.transform.right * speed * Time.deltaTime;
        if (Input.GetKey(KeyCode.A)) freeCamVelocity -= Camera.main.transform.right * speed * Time.deltaTime;
        // Space and Q both move up, Control and E both move down, and holding two of them adds
        // both.
        if (Input.GetKey(KeyCode.Space)) freeCamVelocity += Camera.main.transform.up * speed * Time.deltaTime;
        if (Input.GetKey(KeyCode.Q)) freeCamVelocity += Camera.main.transform.up * speed * Time.deltaTime;
        if (Input.GetKey(KeyCode.LeftControl)) freeCamVelocity -= Camera.main.transform.up * speed * Time.deltaTime;
        if (Input.GetKey(KeyCode.E)) freeCamVelocity -= Camera.main.transform.up * speed * Time.deltaTime;
        Camera.main.transform.position += freeCamVelocity;

        // Mouse deltas are scaled to 5 degrees per axis unit.
        yRotation += Input.GetAxis("Mouse X") * 5;
        xRotation += -Input.GetAxis("Mouse Y") * 5;

        // Yaw is wrapped by a full turn so it stays inside (-360, 360).
        if (yRotation >= 360) yRotation -= 360;
        if (yRotation <= -360) yRotation += 360;

        // Pitch is clamped to ±90 so the view cannot flip over the top.
        if (xRotation < -90) xRotation = -90;
        else if (xRotation > 90) xRotation  = 90;

        if (yRotation < -360) yRotation = -360;
        else if (yRotation > 360) yRotation = 360;

        // Roll is kept from the camera's current angles.
        Camera.main.transform.localEulerAngles = new Vector3(xRotation, yRotation, Camera.main.transform.localEulerAngles.z);
    }

    /// <summary>
    /// Roulette-wheel choice: with chances 1, 0.5 and 0.5 the total is 2, and a roll of 1.2 passes
    /// running sums 1 and 1.5, so the second take is picked. The draw repeats until the pick
    /// differs from the current take.
    /// </summary>
    private CameraTake GetWeightedRandomCameraTake()
    {
        CameraTake newTake;
        bool isNewTakeOk()
        {
            // A repeat is allowed when only one take exists, otherwise the loop could never end.
            if (newTake == current && cameraTakes.Count > 1) return false;
            return true;
        }

        do
        {
            float fullWeight = cameraTakes.Select(x => x.chance).Sum();
            float random = fullWeight * Random.Range(0.0f, 1.0f);
            float path = 0;
            newTake = cameraTakes.Find(x =>
            {
                path += x.chance;
                return random < path;
            });
        } while (!isNewTakeOk());

        return newTake;
    }

    /// <summary>
    /// range is the fraction of the clip to start from, clamped to 0–1: for a 10 s clip, 0.25
    /// starts at 2.5 s and leaves timeLeft at 7.5 s.
    /// </summary>
    public void SetCameraTake(CameraTake take, float range = 0)
    {
        range = Mathf.Clamp(range, 0, 1);
        current = take;
        // The fade distance is set on the shared material, so every renderer using it changes.
        tallWallMaterial.SetFloat("_FadeDistance", take.tallWallFadeDistance);

        secondFloor.SetActive(take.secondFloorActive);
        firstFloorTallWalls.SetActive(take.firstFloorTallWallsActive);
        secondFloorTallWalls.SetActive(take.secondFloorTallWallsActive);
        secondFloorRoof.SetActive(take.secondFloorRoofActive);

        timeLeft = (1 - range) * take.cameraAnimationClip.length;
        cameraAnimation.clip = take.cameraAnimationClip;
        cameraAnimation[take.cameraAnimationClip.name].time = range * cameraAnimation.clip.length;
        cameraAnimation.Play();

        // The take's culling flags are pushed to the Dude_Renderer singleton.
        Dude_Renderer.instance.doPlaneCulling = take.doPlaneCulling;
        Dude_Renderer.instance.doFloorCulling = take.doFloorCulling;

        // Shown in the read-only inspector field.
        currentTake = take.name;

        foreach (var x in groundSigns) x.SetActive(take.groundSignsActive);
        foreach (var x in sideSigns) x.SetActive(take.sideSignsActive);
    }

    /// <summary>
    /// Serializable so takes can be edited as entries of the inspector list.
    /// </summary>
    [System.Serializable]
    public class CameraTake
    {
        [Header("Camera take")]
        public string name;

        [Header("Take: Building values")]
        public bool secondFloorActive;
        public bool firstFloorTallWallsActive;
        public bool secondFloorTallWallsActive;
        public bool secondFloorRoofActive;
        [Range(1, 100)]
        public float tallWallFadeDistance;
        [Space]
        public bool groundSignsActive;
        public bool sideSignsActive;

        [Header("Take: Render values")]
        public bool doPlaneCulling;
        public bool doFloorCulling;

        [Header("Animation")]
        public AnimationClip cameraAnimationClip;

        /// <summary>
        /// Relative weight in the random pick; a take with 2 is twice as likely as one with 1.
        /// </summary>
        [Header("Chance")]
        [Range(0.1f, 2f)]
        public float chance = 1;

        [Header("Debug button")]
        public KeyCode debugKeyCodeToHopToThisTake;

        /// <summary>
        /// Set from the list index in Awake.
        /// </summary>
        [HideInInspector]
        public int id;
    }
}
