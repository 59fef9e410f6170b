/*
 * Stores vertex-animation clips as pixel ranges in a texture atlas, with a duration and speed for
 * each, plus nested blend clips. RuntimeData pairs one stored clip with a float value for a task.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "DBV_Vertex_Animation_Atlas_Data", menuName = "Delta/Belratra/Animation_Data")]
public class Animation_Data : ScriptableObject
{
    [System.Serializable]
    public class StoredData
    {
        public string name;
        public int startInPixels;
        public int lengthInPixels;
        public float lengthInSeconds;
        public float speed;
        /// <summary>
        /// Blend clips are found by the exact name "from|to" and may contain further blends.
        /// </summary>
        public List<StoredData> blends;
    }

    public class RuntimeData
    {
        public StoredData anim;
        public float value;

        public RuntimeData(StoredData anim) // If only one animation value is passed it will be used for lengthInSeconds
        {
            this.anim = anim;
            // Without an explicit value, the clip's duration in seconds is used.
            value = anim.lengthInSeconds;
        }
        public RuntimeData(StoredData anim, float value)
        {
            this.anim = anim;
            this.value = value;
        }
    }

    public List<StoredData> animations;
}
