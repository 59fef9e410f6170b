/*
 * Spawns agent prefabs across several area transforms, giving each area a share of agentCount in
 * proportion to its scaled x-z area. Each spawn is placed at random and rejected while it lies
 * closer than range to any agent already spawned. The arrow keys change the count by 100 or the
 * range by a factor of 1.1 and respawn everything, and Space respawns with the same values. A text
 * shows the count, the range and how many agents were actually placed.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class Divide_Agents_For_Demo : MonoBehaviour
{
    public Transform[] rects;
    public GameObject agentPrefab;
    public Text countText;

    [Range(1, 2000)]
    public int agentCount = 600;
    public float range = 1;

    [Header("Debug")]
    public int loadedAgents;
    
    /// <summary>
    /// Every spawned agent, used both for destruction on respawn and for the spacing test.
    /// </summary>
    List<GameObject> trash = new List<GameObject>();

    private void Start()
    {
        DivideAgents();
    }

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.UpArrow))
        {
            agentCount += 100;
            DivideAgents();
        }
        if (Input.GetKeyDown(KeyCode.DownArrow))
        {
            agentCount -= 100;
            DivideAgents();
        }

        if (Input.GetKeyDown(KeyCode.RightArrow))
        {
            range *= 1.1f;
            DivideAgents();
        }
        if (Input.GetKeyDown(KeyCode.LeftArrow))
        {
            range /= 1.1f;
            DivideAgents();
        }

        if (Input.GetKeyDown(KeyCode.Space))
        {
            DivideAgents();
        }
    }

    private float rangeSquared;

    /// <summary>
    /// Half of |x·z|; the halving cancels in the share ratio. Scales 2×4 and 1×4 give areas 4 and
    /// 2, so 600 agents split 400 and 200.
    /// </summary>
    static float GetArea(Vector3 scale)
    {
        return Mathf.Abs(scale.x * scale.z) / 2;
    }
    private void DivideAgents()
    {
        foreach (var item in trash)
        {
            Destroy(item);
        }
        trash.Clear();
        loadedAgents = 0;

        // Clamped to 0–4000, so pressing down below zero stays at 0.
        agentCount = Mathf.Clamp(agentCount, 0, 4000);

        float fullArea = rects.Sum(x => GetArea(x.localScale));
        rangeSquared = range * range;

        foreach (var item in rects)
        {
            var agentLoad = (GetArea(item.localScale) / fullArea) * agentCount;
            // The float bound rounds up: a share of 33.3 spawns 34.
            for (int i = 0; i < agentLoad; i++)
            {
                SpawnDude(item);
            }
        }

        // Unity rich-text colour tags mark the range and the placed count.
        countText.text = agentCount + "\n" + "<color=yellow>" + range + "</color>\n<color=grey>" + loadedAgents + "</color>";
    }

    /// <summary>
    /// Tries random points in the transform's rotated x-z rectangle at its centre height. tryCount
    /// is decremented before each try, so 10 allows nine candidates before it gives up.
    /// </summary>
    bool GeneratePosition(Transform cube, out Vector3 pos) 
    {
        int tryCount = 10;
        pos = Vector3.zero;

        bool isPositionOk(Vector3 pos) 
        {
            bool anyoneInTheWay = false;
            // Checks against every agent spawned so far, so each spawn costs time linear in the
            // count placed.
            foreach (var item in trash)
            {
                if ((item.transform.position - pos).sqrMagnitude < rangeSquared)
                {
                    anyoneInTheWay = true;
                    break;
                }
            }
            return !anyoneInTheWay;
        }

        do
        {
            tryCount--;
            if (tryCount <= 0)
            {
                Debug.Log("AAA");
                return false;
            }

            pos = cube.position + cube.rotation * new Vector3(cube.localScale.x * Random.Range(-0.5f, 0.5f), 0, cube.localScale.z * Random.Range(-0.5f, 0.5f));
        } while (!isPositionOk(pos));

        return true;
    }

    void SpawnDude(Transform cube) 
    {
        // A failed placement is skipped, so loadedAgents can end below agentCount when the range
        // is large.
        if (!GeneratePosition(cube, out Vector3 pos)) return;

        // Random yaw, parented under this object.
        trash.Add(Instantiate(agentPrefab, pos, Quaternion.AngleAxis(Random.Range(0, 360), Vector3.up), transform));
        loadedAgents++;
    }
}
