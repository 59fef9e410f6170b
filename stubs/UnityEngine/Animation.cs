// Stands in for the Unity engine: Animator, Animation (with its states and clips) and
// AnimationCurve. Nothing is animated here: Animator keeps its parameters, Animation its clip and
// each state its time and speed. AnimationCurve evaluates for real, linearly between its keys.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        private readonly HashSet<string> triggers = new HashSet<string>();

        public void SetBool(string name, bool value) => bools[name] = value;

        public bool GetBool(string name) => bools.TryGetValue(name, out bool value) && value;

        public void SetTrigger(string name) => triggers.Add(name);
    }

    public class Animation : Behaviour
    {
        private AnimationClip _clip;
        private Dictionary<string, AnimationState> states = new Dictionary<string, AnimationState>();
        private bool playing;

        /// <summary>The default clip; setting it adds its state.</summary>
        public AnimationClip clip
        {
            get => _clip;
            set
            {
                _clip = value;
                if (value != null && !states.ContainsKey(value.name)) states[value.name] = new AnimationState();
            }
        }

        /// <summary>The state of the clip with that name, or null.</summary>
        public AnimationState this[string name] => states.TryGetValue(name, out AnimationState state) ? state : null;

        public bool Play()
        {
            playing = _clip != null;
            return playing;
        }

        /// <summary>Stops and rewinds every state.</summary>
        public void Stop()
        {
            playing = false;
            foreach (AnimationState state in states.Values) state.time = 0;
        }
    }

    public sealed class AnimationState
    {
        public float speed { get; set; } = 1;
        public float time { get; set; }
    }

    public class AnimationClip : Object
    {
        /// <summary>In seconds; the host sets it (in Unity it comes from the clip's curves).</summary>
        public float length { get; set; }
    }

    [Serializable]
    public struct Keyframe
    {
        public float time;
        public float value;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }
    }

    [Serializable]
    public class AnimationCurve
    {
        /// <summary>The keys, in time order.</summary>
        public Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        /// <summary>Linear between the keys, the end values outside them, 0 without keys.</summary>
        public float Evaluate(float time)
        {
            if (keys == null || keys.Length == 0) return 0;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
            {
                if (time <= keys[i].time)
                {
                    Keyframe a = keys[i - 1], b = keys[i];
                    return b.time == a.time ? b.value : a.value + (b.value - a.value) * (time - a.time) / (b.time - a.time);
                }
            }
            return keys[keys.Length - 1].value;
        }
    }
}
