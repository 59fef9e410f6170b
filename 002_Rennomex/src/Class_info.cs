/*
 * Shows a classroom's name and upcoming entries on a world-space canvas, switching between a big
 * and a small text set based on how much of the screen the panel covers. Start links the panel to
 * its class task by name and registers with Automatic_Main. Each poke then refreshes the text,
 * cross-fades between the versions when needed, and flips the panel to face the camera.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Linq;

[RequireComponent(typeof(Canvas))]
public class Class_info : MonoBehaviour
{
    [Header("Refrences")]
    public Text[] bigText;
    public Text[] smlText;

    public Text[] classNameTexts;

    public Language_Element[] smallClassInfoTexts;

    public Text debugText; 

    [Header("Link")]
    public string connectedClassName;

    [HideInInspector]
    public Dude_Task.ClassTask classTask;

    [HideInInspector]
    public Queue<Dude_Task.Task> classTasksOrderedByDistance;

    [Header("Settings")]
    [Range(0, 1000)]
    public int screenPerThousandForSmall = 1;

    public float fadeSpeed = 3.3f;

    public bool doDebug;

    Coroutine fadeCoroutine;
    /// <summary>
    /// Starts false, so the first poke fades to big only when IsBigVersionAppropriate returns true.
    /// </summary>
    bool currentIsBigVersion;

    void Start()
    {
        Sync();

        Automatic_Main.instance.Register(this);

        UpdateInformation();
    }

    public void AutomaticConnect()
    {
        // Links to the "Class" task whose node lies nearest; throws if there are no class tasks.
        connectedClassName = Dude_Main.instance.tasks.Where(x => x.GetType() == "Class").Aggregate((a, b) => Vector3.Distance(GetPosFromID(a.id), transform.position) < Vector3.Distance(GetPosFromID(b.id), transform.position) ? a : b).name;

        Sync();
    }

    static Vector3 GetPosFromID(int taskId)
    {
        return Dude_Main.instance.nodes.Find(x => x.task == taskId).pos;
    }

    public void Sync()
    {
        classTask = null;
        if (Dude_Main.instance != null)
            classTask = Dude_Main.instance.tasks.Find(x => x.name == connectedClassName) as Dude_Task.ClassTask;
    }


    public void Poke(bool updateInformation)
    {
        // Panels outside the camera view or inactive are skipped entirely, including their text
        // updates.
        if (!Dude_Renderer.instance.IsPointInCameraFrustrum(transform.position))
            return;

        if (!gameObject.active)
            return;

        if (classTask == null)
            Sync();

        UpdateInformation();

        UpdateVersion();

        UpdateFacing();
    }

    public string overrideClassNameText;

    void UpdateInformation()
    {
        foreach (var item in classNameTexts)
        {
            // A non-empty override name is used in place of the task's name.
            item.text = overrideClassNameText != "" ? overrideClassNameText : (classTask != null ? classTask.name : "");
        }

        if (classTask == null)
            return;

        if (classTask.entries == null)
            return;


        // Every line is reset first so that lines left without an entry show dots instead of older
        // text.
        string placeholder = "..... ................ .....";
        foreach (var item in smallClassInfoTexts)
        {
            item.AddOrSetLanguage(Language_Switch.LanguageEnum.Eesti, placeholder);
            item.AddOrSetLanguage(Language_Switch.LanguageEnum.English, placeholder);
        }

        int line = 0;
        foreach (var item in classTask.entries)
        {
            // Keeps entries starting less than 90 minutes ahead, plus any that already started. At
            // 10:00, an 11:00 entry gives -60 and is shown, while a 12:00 entry gives -120 and is
            // skipped. Lines follow the entry order and stop when the lines run out.
            if ((Incoming_Data.instance.time - item.startTime).TotalMinutes > -90)
            {
                smallClassInfoTexts[line].AddOrSetLanguage(Language_Switch.LanguageEnum.Eesti, string.Format("{0:HH:mm}", item.startTime) + " " + item.name_est);
                smallClassInfoTexts[line].AddOrSetLanguage(Language_Switch.LanguageEnum.English, string.Format("{0:HH:mm}", item.startTime) + " " + item.name_eng);
                line++;

                if (line >= smallClassInfoTexts.Length)
                    break;
            }
        }
    }


    void UpdateVersion()
    {
        bool doBig = IsBigVersionAppropriate();

        if (doBig != currentIsBigVersion)
        {
            if (fadeCoroutine != null)
                StopCoroutine(fadeCoroutine);

            // Any running fade is stopped first so two fades never fight over the alpha.
            fadeCoroutine = StartCoroutine(Fade(doBig));
        }
    }


    float GetRectScreenPersentage(Camera cam)
    {
        Vector3 ToZero(Vector3 a)
        {
            return new Vector3(a.x, a.y, 0);
        }

        Vector3[] corners = new Vector3[4];
        Vector3[] screenCorners = new Vector3[4];

        GetComponent<RectTransform>().GetWorldCorners(corners);
        Dude_Renderer.instance.mainCanvas.GetComponent<RectTransform>().GetWorldCorners(screenCorners);

        // Panel corners are projected to screen pixels, while canvas corners are only flattened to
        // their x and y, then both get z set to 0.
        Vector3[] cornersScreen = corners.Select(x => ToZero(cam.WorldToScreenPoint(x))).ToArray();
        Vector3[] screenCornersScreen = screenCorners.Select(x => ToZero(x)).ToArray();
        // Each quad's area is the sum of two triangles split along the diagonal from corner 0 to
        // corner 2.
        float signArea = TriangleAreaFrom3Points(cornersScreen[0], cornersScreen[1], cornersScreen[2], Color.red) +
            TriangleAreaFrom3Points(cornersScreen[0], cornersScreen[2], cornersScreen[3], Color.red);
        float canvasArea = TriangleAreaFrom3Points(screenCornersScreen[0], screenCornersScreen[1], screenCornersScreen[2], Color.blue) +
            TriangleAreaFrom3Points(screenCornersScreen[0], screenCornersScreen[2], screenCornersScreen[3], Color.blue);

        return signArea / canvasArea;
    }

    bool IsBigVersionAppropriate()
    {
        // Truncated to whole thousandths. For example, a ratio of 0.0042 gives 4, and with a
        // threshold of 1 the result is false, so the small version is chosen.
        int perThousand = (int)(GetRectScreenPersentage(Camera.main) * 1000);
        if (debugText)
            debugText.gameObject.SetActive(doDebug);
        if (debugText)
        {
            debugText.text = perThousand.ToString();
        }
        return perThousand < screenPerThousandForSmall;
    }

    float TriangleAreaFrom3Points(Vector3 a, Vector3 b, Vector3 c, Color col)
    {
        // Heron's formula computes the area from the three side lengths. The color argument is not
        // read.
        float aSide = Vector3.Distance(a, b);
        float bSide = Vector3.Distance(b, c);
        float cSide = Vector3.Distance(a, c);
        float semiPerimeter = (aSide + bSide + cSide) / 2;
        return Mathf.Sqrt(semiPerimeter * (semiPerimeter - aSide) * (semiPerimeter - bSide) * (semiPerimeter - cSide));
    }

    void UpdateFacing()
    {
        Vector3 normal = transform.forward;
        Vector3 normalUp = -transform.up;

        Vector3 camForwardToUI = (transform.position - Camera.main.transform.position).normalized;
        Vector3 camDown = -Camera.main.transform.up;

        // A positive dot means the panel's forward points away from the camera, so it turns 180
        // degrees about y.
        if (Vector3.Dot(normal, camForwardToUI) > 0)
        {
            transform.eulerAngles += Vector3.up * 180;
        }
        // A positive dot means the panel is upside down relative to the camera, so it rolls 180
        // degrees about z.
        if (Vector3.Dot(normalUp, camDown) > 0)
        {
            transform.eulerAngles += Vector3.forward * 180;
        }
    }

    IEnumerator Fade(bool toBig)
    {
        // Set at the start so UpdateVersion does not restart a fade that is already heading the
        // same way.
        currentIsBigVersion = toBig;


        // The RGB of the first small text is applied to every text; only alpha changes.
        Color color = smlText[0].transform.GetComponent<Text>().color;

        foreach (var item in bigText)
        {
            item.enabled = true;
        }
        foreach (var item in smlText)
        {
            item.enabled = true;
        }

        // Alpha moves by deltaTime each frame, so a full fade takes about one second. Clamping
        // lands exactly on 0 or 1, which ends the loop.
        while (bigText[0].color.a != (toBig ? 1 : 0))
        {
            float smallAlpha = smlText[0].color.a;
            float bigAlpha = bigText[0].color.a;

            foreach (var item in bigText)
            {
                item.color = new Color(color.r, color.g, color.b, Mathf.Clamp(bigAlpha + Time.deltaTime * (toBig ? 1 : -1), 0, 1));
            }
            foreach (var item in smlText)
            {
                item.color = new Color(color.r, color.g, color.b, Mathf.Clamp(smallAlpha + Time.deltaTime * (toBig ? -1 : 1), 0, 1));
            }

            yield return 0;
        }

        // Once the fade ends, the hidden set is disabled so only one version stays enabled.
        foreach (var item in bigText)
        {
            item.color = new Color(color.r, color.g, color.b, toBig ? 1 : 0);
            item.enabled = toBig;
        }
        foreach (var item in smlText)
        {
            item.color = new Color(color.r, color.g, color.b, toBig ? 0 : 1);
            item.enabled = !toBig;
        }
    }
}
