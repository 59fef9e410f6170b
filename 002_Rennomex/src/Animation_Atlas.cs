/*
 * Holds the single shared animation atlas and resolves animations by name. Awake registers the
 * instance and caches four animations by case-insensitive substring match. Task strings of the
 * form "name" or "name/value" become runtime entries. Shader properties for a dude's top and
 * bottom meshes are written through material property blocks: SetUpDudeAnimations gives both
 * meshes the same random offset and then calls SetDudeAnimation, which writes the current clip's
 * atlas start, length, duration and speed.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using UnityEngine.Experimental.Rendering;

public class Animation_Atlas : MonoBehaviour
{

    /// <summary>
    /// Set in Awake; a second instance logs an error and then replaces the first.
    /// </summary>
    public static Animation_Atlas instance;
    public Animation_Data data;


    [HideInInspector]
    public Animation_Data.StoredData walkTopAnimation;
    [HideInInspector]
    public Animation_Data.StoredData walkBotAnimation;
    [HideInInspector]
    public Animation_Data.StoredData talkRightTopAnimation;
    [HideInInspector]
    public Animation_Data.StoredData talkLeftTopAnimation;
    void Awake()
    {
        if (instance != null)
            Debug.LogError("There should only be one Animation_Atlas!");

        instance = this;


        // List.Find returns the first animation whose lowercased name contains the key, or null.
        // For example, "walk_top" matches "Walk_Top_Slow".
        walkTopAnimation = data.animations.Find(x => x.name.ToLower().Contains("walk_top"));
        walkBotAnimation = data.animations.Find(x => x.name.ToLower().Contains("walk_bot"));
        talkRightTopAnimation = data.animations.Find(x => x.name.ToLower().Contains("talk_r"));
        talkLeftTopAnimation = data.animations.Find(x => x.name.ToLower().Contains("talk_l"));

    }

    
    
    /// <summary>
    /// Walks every animation's blend tree and logs each blend found at nesting depth 2 or more.
    /// </summary>
    void Start()
    {
        foreach (var item in data.animations)
        {
            DoDebug(item, 0);
        }
    }

    static void DoDebug(Animation_Data.StoredData animation, int depth) // DBV Cruft
    {
        // Recursion stops below depth 7, so cyclic or very deep blend lists cannot recurse
        // forever.
        if (depth > 7)
            return;

        if (depth >= 2)
            Debug.Log(animation.name + " " + depth);

        animation.blends.ForEach(x => DoDebug(x, depth + 1));
    }

    public List<Animation_Data.RuntimeData> GetTaskAnimationsFromString(List<string> info)
    {
        // An empty list only logs a message and then returns an empty result.
        if (info.Count == 0)
            Debug.Log("!!! no animations !!!");
        List<Animation_Data.RuntimeData> result = new List<Animation_Data.RuntimeData>();

        int dataIndex = 0;
        foreach (var item in info)
        {
            // Splitting on '/' turns "sit/2.5" into parts "sit" and "2.5", giving value 2.5. A
            // plain "sit" gets value 1.
            string[] parts = info[dataIndex].Split("/"[0]);
            // The name before any "/value" suffix is matched against names; names containing "|"
            // are blends and are excluded.
            Animation_Data.StoredData animation = data.animations.Find(k => k.name.ToLower().Contains(parts[0].ToLower()) && !k.name.Contains("|"));

            if (animation == null)
            {
                // Unknown names are logged and skipped, so the result can be shorter than the
                // input list.
                Debug.LogError("ANIM: Could not find animation named: " + parts[0]);
                dataIndex++;
                continue;
            }

            // The value takes a dot as decimal separator whatever the culture; malformed text
            // throws.
            result.Add(new Animation_Data.RuntimeData(animation, parts.Length > 1 ? float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture) : 1));

            dataIndex++;
        }

        return result;
    }

    /// <summary>
    /// Replaces a null list with an empty one so the Find calls elsewhere do not throw.
    /// </summary>
    public void SetUpData()
    {
        if (data.animations == null)
            data.animations = new List<Animation_Data.StoredData>();
    }

    public Animation_Data.StoredData FindAnimation(string partOfName)
    {
        return data.animations.Find(x => x.name.ToLower().Contains(partOfName.ToLower()));
    }

    /// <summary>
    /// Needs an exact name match "from|to". For example, from "walk" to "talk" looks for
    /// "walk|talk" in walk's blends and returns null if it is absent.
    /// </summary>
    public Animation_Data.StoredData GetBlend(Animation_Data.StoredData from, Animation_Data.StoredData to)
    {
        return from.blends.Find(x => x.name == from.name + "|" + to.name);
    }

    public void SetDudeAnimation(Dude_Dude dude)
    {
        // Reads the renderer's existing block first, so values set earlier, such as _Offset, are
        // kept while the four clip values are overwritten.
        void SetMaterial(Renderer r, Animation_Data.StoredData anim)
        {
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            r.GetPropertyBlock(block);
            block.SetFloat("_Length", anim.lengthInPixels);
            block.SetFloat("_LengthTime", anim.lengthInSeconds);
            block.SetFloat("_Start", anim.startInPixels);
            block.SetFloat("_Speed", anim.speed);
            r.SetPropertyBlock(block);
        }

        // Returns without doing anything until the dude's render object and its whole-body
        // renderer exist.
        if (dude.render == null)
            return;

        if (dude.render.renderWhole == null)
            return;

        // Only the first entry of each animation list drives the shader.
        Animation_Data.StoredData skAnim = dude.topAnim[0].anim;
        Animation_Data.StoredData pantsAnim = dude.botAnim[0].anim;

        MeshRenderer skMesh = dude.render.renderTop;
        MeshRenderer pantsMesh = dude.render.renderBot;

        SetMaterial(skMesh, skAnim);
        SetMaterial(pantsMesh, pantsAnim);
    }

    public void SetUpDudeAnimations(Dude_Dude dude)
    {
        MeshRenderer skMesh = dude.render.renderTop;
        MeshRenderer pantsMesh = dude.render.renderBot;
        
        // Both meshes get the same offset, which keeps the top and bottom halves in phase.
        float randomOffset = Dude_Main.instance.threader.GetRandom();
        MaterialPropertyBlock block = new MaterialPropertyBlock();
        skMesh.GetPropertyBlock(block);
        block.SetFloat("_Offset", randomOffset);
        skMesh.SetPropertyBlock(block);

        // The block is reused; GetPropertyBlock refills it with the pants mesh's own values before
        // _Offset is set again.
        pantsMesh.GetPropertyBlock(block);
        block.SetFloat("_Offset", randomOffset);
        pantsMesh.SetPropertyBlock(block);

        SetDudeAnimation(dude);
    }

}
