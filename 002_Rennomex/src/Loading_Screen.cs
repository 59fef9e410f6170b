using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Responsible for controlling the Loading screen animations.
/// </summary>
public class Loading_Screen : MonoBehaviour
{
    // These are some parameters for the material animations.
    [Header("Loading screen")]
    public Image  iconRenderer; // Ref
    public Image  bgRenderer;   // Ref
    public Animator normalUI;   // Ref
    public Image[] otherBlursForFix;

    // Materials of the images.
    private Material iconMaterial;
    private Material bgMaterial;

    // Maximum values of the
    //directly related UI material parameters
    // related to the animation
    [Header("Values")]
    public float iconMax;
    public float bgMax;

    // Values for the showoff
    [Header("Showoff")]
    public KeyCode screenToggleKey = KeyCode.J;

    private float amount = 1.0f;
    private bool  forceOn;

    /// <summary>
    /// Starts with full distortion and blur, then fades them out once the navigation network is
    /// ready.
    /// </summary>
    void Start()
    {
        iconRenderer.gameObject.SetActive(true);
        bgRenderer.gameObject.SetActive(true);

        iconMaterial = iconRenderer.material;
        bgMaterial   = bgRenderer.material;

        iconMaterial.SetFloat("_BumpAmt", iconMax);
        bgMaterial.SetFloat("_Size", bgMax);

        // Show the loading screen
        Activate(true);
    }

    /// <summary>
    /// Used to activate and deactivate the loading screen
    /// </summary>
    /// <param name="value">Bool if the loading screen is active</param>
    private void Activate(bool value)
    {
	    iconRenderer.gameObject.SetActive(value);
	    bgRenderer.gameObject.SetActive(value);

	    // The material values are set fully on or fully off here; Update produces the values in
	    // between.
	    iconMaterial.SetFloat("_BumpAmt", iconMax * (value ? 1.0f : 0.0f));
	    bgMaterial.SetFloat("_Size",      bgMax * (value ? 1.0f : 0.0f));
        // Z depth of 1 or -1 puts the overlay in front of or behind the other blurred images,
        // which take the opposite value.
        iconRenderer.transform.position = new Vector3(iconRenderer.transform.position.x, iconRenderer.transform.position.y, value? 1 : -1);
        bgRenderer.transform.position = new Vector3(bgRenderer.transform.position.x, bgRenderer.transform.position.y, value ? 1 : -1);
        foreach (var image in otherBlursForFix)
        {
            image.transform.position = new Vector3(image.transform.position.x, image.transform.position.y, !value ? 1 : -1);

        }

        // The normal UI is shown while the loading screen is not active
        normalUI.SetBool("IsOn", !value);

        // A value of -1 marks it finished, so the check in Update does not call Activate(false)
        // every frame.
        amount = value?1:-1;
    }

    public float deltaTimeMultiplier = 0.25f;

    void Update()
    {
        // Nothing, including the toggle key, runs until the navigation network is complete.
        if (!Dude_Main.isNavNetworkComplete)
        {
            return;
        }
        if (Input.GetKeyDown(screenToggleKey))
            forceOn = !forceOn;

        if (forceOn)
        {
            Activate(true);
            return;
        }

        // Ends the fade once amount drops past zero and switches to the normal UI.
        if(amount<=0 && amount!=-1)
        {
            Activate(false); 
            return;
        }
        // With a multiplier of 0.25, going from 1 to 0 takes about 4 seconds.
        amount -= Time.deltaTime * deltaTimeMultiplier;

        // Remember, Y = mx + c
        iconMaterial.SetFloat("_BumpAmt", amount * iconMax);
        bgMaterial.SetFloat("_Size", amount * bgMax);
    }
}
