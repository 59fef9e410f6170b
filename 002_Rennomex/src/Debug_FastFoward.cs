/*
 * Debug keys for Unity's global time scale: holding one key runs time fast and another slow, and
 * releasing either returns to the scale from Incoming_Data. Other keys reset the scale to 1,
 * multiply or divide it by a factor, and toggle a blueprint object that starts hidden.
 */
using UnityEngine;

public class Debug_FastFoward : MonoBehaviour
{
    [Header("Settings")]
    public float fastTimeScale = 2;
    public float slowTimeScale = 0.1f;
    public float timeScaleMultiply = 1.1f;

    [Header("Keys")]
    public KeyCode holdForFastTime;
    public KeyCode holdForSlowTime;
    public KeyCode reduceTime;
    public KeyCode addTime;
    public KeyCode resetTime;
    public KeyCode toggleBlueprints;
    
    [Header("References")]
    public GameObject blueprints;

    void Start()
    {
        blueprints.SetActive(false);
    }

    /// <summary>
    /// Floored at 0.1, so an incoming scale of 0 or less gives 0.1 on release.
    /// </summary>
    private float incomingTimeScale { get { return Incoming_Data.instance.timeScale > 0.1f ? Incoming_Data.instance.timeScale : 0.1f; } }

    void Update()
    {
        // Checked before the hold keys, so if one key is released while the other is still held,
        // the held key wins this frame.
        if (Input.GetKeyUp(holdForFastTime) || Input.GetKeyUp(holdForSlowTime))
        {
            Time.timeScale = incomingTimeScale;
        }

        if (Input.GetKey(holdForFastTime))
        {
            Time.timeScale = fastTimeScale;
        }
        // With both keys held, slow wins because it is assigned last.
        if (Input.GetKey(holdForSlowTime))
        {
            Time.timeScale = slowTimeScale;
        }

        // Resets to 1, not to the incoming scale.
        if (Input.GetKeyDown(resetTime))
        {
            Time.timeScale = 1;
        }

        // Each press of addTime or reduceTime multiplies or divides the time scale once.
        if (Input.GetKeyDown(addTime))
        {
            Time.timeScale *= timeScaleMultiply;
        }
        if (Input.GetKeyDown(reduceTime)) { Time.timeScale /= timeScaleMultiply; }

        // Flips the blueprint object based on its current active flag.
        if (Input.GetKeyDown(toggleBlueprints)) blueprints.SetActive(!blueprints.active);
    }
}
