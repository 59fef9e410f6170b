/*
 * Finds which grass cells are visible by rendering the scene with a replacement shader through a
 * hidden child of the main camera into a reduced-size texture. Each frame it reads that texture
 * back to the CPU, turns every pixel with red above zero into a world position along the pixel's
 * ray, and reports the position to Grass_Pooler. The texture is recreated whenever the screen size
 * or scale changes.
 */
using UnityEngine;

public class RenderFindVisible : MonoBehaviour
{
    [HideInInspector]
    public RenderTexture rt;

    [Range(0, 1)]
    public float renderTextureRelativeScaleToRealTexture;
    public Shader replacementShader;

    Camera cam;
    /// <summary>
    /// Distance that a blue value of 1 stands for.
    /// </summary>
    public float correctRange = 750;
    public bool debug = true;
    public bool debugOut = true;
    public bool invert;

    public bool planeFallBack;
    Plane basePlane;
    /// <summary>
    /// The hidden camera copies the main camera, clears to transparent black, swaps shaders by
    /// their RenderType tag, and renders at depth −10 before the main camera; UpdateRenderTexture
    /// reads cam, so it must run after cam is set.
    /// </summary>
    private void Start()
    {
        GameObject cameraObject = new GameObject();
        cameraObject.transform.name = "Occlusion_camera";
        cameraObject.transform.SetParent(Camera.main.transform);
        Camera newCam = cameraObject.AddComponent(typeof(Camera)) as Camera;
        newCam.CopyFrom(Camera.main);
        newCam.clearFlags = CameraClearFlags.SolidColor;
        newCam.renderingPath = RenderingPath.VertexLit;
        newCam.depthTextureMode = DepthTextureMode.Depth;
        newCam.backgroundColor = new Color(0, 0, 0, 0);
        cam = newCam;
        cam.targetTexture = rt;
        cam.depth = -10;
        cam.SetReplacementShader(replacementShader, "RenderType");

        UpdateRenderTexture();
        // Horizontal plane at y = 0.2.
        basePlane = new Plane(Vector3.up, Vector3.up * 0.2f);
    }

    private void Update()
    {
        UpdateRenderTexture();
        if (rt == null)
        {
            return;
        }
        // The readback stalls until the GPU has finished rendering, and a new Texture2D is created
        // and destroyed on every frame.
        Texture2D tex = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
        RenderTexture.active = rt;
        tex.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
        tex.Apply();
        RenderTexture.active = null;

        Color[] pixels = tex.GetPixels();
        Destroy(tex);

        for (int x = 0; x < rt.width; x++)
        {
            for (int y = 0; y < rt.height; y++)
            {
                // Rows run bottom-up as in screen coordinates, so pixel (3, 2) in a 480-wide
                // texture is entry 963.
                Color col = pixels[x + y * rt.width];
                if (col.r > 0)
                {
                    // Because the camera renders into rt, rt's pixel coordinates are this camera's
                    // screen pixels.
                    Ray ray = cam.ScreenPointToRay(new Vector3(x, y, 0));
                    Vector3 dir = ray.direction;
                    // A blue value of 0.4 gives 300 units, or 450 units with invert.
                    float range = (invert ? 1 - col.b : col.b) * correctRange;
                    Vector3 correctedPos = cam.transform.position + dir * range;
                    if (debug)
                    {
                        Debug.DrawLine(cam.transform.position, correctedPos, col);
                    }

                    if (planeFallBack)
                    {
                        float rayCameraDistance = 0f;
                        // Raycast fails when the ray is parallel to the plane or points away from
                        // it, and then the depth-based point is kept.
                        if (basePlane.Raycast(ray, out rayCameraDistance))
                        {
                            correctedPos = ray.GetPoint(rayCameraDistance);
                        }
                    }
                    if (debugOut)
                    {
                        Debug.DrawRay(correctedPos, Vector3.up, Color.green);
                    }

                    Grass_Pooler.instance.UpdateGrassAtPosition(correctedPos);

                }
            }
        }
    }

    /// <summary>
    /// Recreates rt when it is missing or its size no longer matches the screen times the scale,
    /// gives it a 16-bit depth buffer, and reattaches it to the camera each call.
    /// </summary>
    void UpdateRenderTexture()
    {
        cam.fieldOfView = Camera.main.fieldOfView;
        bool updateCheck = false;
        if (rt == null)
        {
            updateCheck = true;
        }
        else if (rt.width != (int)(Screen.width * renderTextureRelativeScaleToRealTexture) || rt.height != (int)(Screen.height * renderTextureRelativeScaleToRealTexture))
        {
            updateCheck = true;
        }

        if (updateCheck)
        {
            if (rt != null)
            {
                Destroy(rt);
            }
            rt = new RenderTexture((int)(Screen.width * renderTextureRelativeScaleToRealTexture), (int)(Screen.height * renderTextureRelativeScaleToRealTexture), 16, RenderTextureFormat.ARGB32);
            rt.Create();
            Debug.Log("Resizing tex");
        }

        cam.targetTexture = rt;
    }

    /// <summary>
    /// The hidden camera hangs under the main camera, so it is destroyed here with the texture.
    /// </summary>
    private void OnDestroy()
    {
        if (cam != null)
        {
            Destroy(cam.gameObject);
        }
        Destroy(rt);
    }

    private void OnGUI()
    {
        if (!debug)
        {
            return;
        }

        // Draws the texture offset by its own size from the top-left, only during repaint events.
        if (Event.current.type.Equals(EventType.Repaint) && rt != null)
        {
            Graphics.DrawTexture(new Rect(rt.width, rt.height, rt.width, rt.height), rt);
        }
    }
}
