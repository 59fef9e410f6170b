// Stands in for the Unity engine: the player loop, coroutines and their yield instructions, Time,
// Application and Screen. EngineLoop is not a Unity type: it is the host's handle (used by
// stubs/Player and by tests) to run frames the way the Unity player would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// The player loop. One frame (Step): Time moves on, the typed keys move on, Start for scripts that
    /// have not started, Update, coroutines whose wait is over, LateUpdate, OnGUI (Event.current.type is
    /// Repaint), then the objects whose Destroy is due. Messages are found by reflection, private ones
    /// too, as Unity does. Awake/OnEnable run when a component is added to an active object or an
    /// object becomes active; OnDisable/OnDestroy when it is deactivated, disabled or destroyed.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<(Object obj, float time)> pendingDestroys = new List<(Object, float)>();
        internal static int frameCount;
        internal static bool playing;

        /// <summary>
        /// Runs one frame. Time.deltaTime = deltaTime * Time.timeScale; the unscaled time (used by
        /// WaitForSecondsRealtime) advances by deltaTime itself.
        /// </summary>
        public static void Step(float deltaTime)
        {
            playing = true;
            frameCount++;
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.unscaledTime += deltaTime;
            Input.NextFrame();

            MonoBehaviour[] frame = behaviours.ToArray();
            foreach (MonoBehaviour b in frame)
            {
                if (b.isActiveAndEnabled && !b.started)
                {
                    b.started = true;
                    Send(b, "Start");
                }
            }
            SendAll(frame, "Update");
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (!c.done && c.ready()) c.Advance();
            }
            SendAll(frame, "LateUpdate");
            Event.current = new Event { type = EventType.Repaint };
            SendAll(frame, "OnGUI");
            Event.current = null;

            foreach (var due in pendingDestroys.Where(d => d.time <= Time.time).ToList())
            {
                pendingDestroys.Remove(due);
                DestroyNow(due.obj);
            }
            Object.all.RemoveAll(o => o.destroyed);
            behaviours.RemoveAll(b => b.destroyed);
            coroutines.RemoveAll(c => c.done);
        }

        /// <summary>
        /// Runs frames about frameSeconds apart (real time) while keepRunning() is true; each frame's
        /// deltaTime is the real time since the previous one. Keys typed on the console are read
        /// while it runs. Call Quit() afterwards.
        /// </summary>
        public static void Run(Func<bool> keepRunning, float frameSeconds)
        {
            Input.ReadConsole();
            var clock = Stopwatch.StartNew();
            double last = 0;
            float deltaTime = frameSeconds;
            while (keepRunning())
            {
                Step(deltaTime);
                double wait = last + frameSeconds - clock.Elapsed.TotalSeconds;
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
                double now = clock.Elapsed.TotalSeconds;
                deltaTime = (float)(now - last);
                last = now;
            }
        }

        /// <summary>OnApplicationQuit on every active script, then the scene is unloaded (OnDisable, OnDestroy).</summary>
        public static void Quit()
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (!b.destroyed && b.gameObject.activeInHierarchy) Send(b, "OnApplicationQuit");
            }
            foreach (GameObject root in Object.all.OfType<GameObject>().Where(g => (object)g.transform.parent == null && !g.isPrefab).ToList())
            {
                DestroyNow(root);
            }
            playing = false;
        }

        /// <summary>Drops every object without messages (they then compare equal to null) and resets Time and Input; for tests.</summary>
        public static void Reset()
        {
            foreach (Object o in Object.all) o.destroyed = true;
            Object.all.Clear();
            behaviours.Clear();
            coroutines.Clear();
            pendingDestroys.Clear();
            frameCount = 0;
            playing = false;
            Time.deltaTime = Time.time = Time.unscaledTime = 0;
            Time.timeScale = 1;
            Input.Clear();
            Event.current = null;
            RenderTexture.active = null;
        }

        /// <summary>Queues a key press: down for one frame, up the next (with LeftShift held too when shift is set).</summary>
        public static void PressKey(KeyCode key, bool shift = false) => Input.pending.Enqueue((key, shift, false));

        /// <summary>
        /// Makes a GameObject (and what is under it) a prefab: an asset outside the scene. Its scripts get
        /// no messages and Find* skips it; Instantiate makes live copies. Call it before adding components.
        /// </summary>
        public static void MakePrefab(GameObject gameObject)
        {
            bool before = gameObject.activeInHierarchy;
            gameObject.isPrefab = true;
            if (before) ActiveChanged(gameObject, false);
        }

        internal static void SendAll(MonoBehaviour[] frame, string message)
        {
            foreach (MonoBehaviour b in frame)
            {
                if (b.started && b.isActiveAndEnabled) Send(b, message);
            }
        }

        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Send(MonoBehaviour b, string message)
        {
            Type type = b.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                messages[(type, message)] = method;
            }
            if (method == null) return;
            try
            {
                method.Invoke(b, null);
            }
            catch (TargetInvocationException e)
            {
                // As in Unity: the exception is logged and the other scripts carry on.
                Debug.LogException(e.InnerException);
            }
        }

        /// <summary>An object became active (or inactive) in the hierarchy: tell it and its active children.</summary>
        internal static void ActiveChanged(GameObject gameObject, bool nowActive)
        {
            foreach (Component c in gameObject.components.ToArray())
            {
                if (c is MonoBehaviour b && !b.destroyed)
                {
                    if (nowActive) Activate(b);
                    else Deactivate(b, true);
                }
            }
            foreach (Transform child in gameObject.transform.children.ToArray())
            {
                if (child.gameObject.activeSelf) ActiveChanged(child.gameObject, nowActive);
            }
        }

        internal static void Activate(MonoBehaviour b)
        {
            if (!b.gameObject.activeInHierarchy) return;
            if (!b.awoken)
            {
                b.awoken = true;
                Send(b, "Awake");
            }
            if (b.enabledState && !b.enableSent && !b.destroyed && b.gameObject.activeInHierarchy)
            {
                b.enableSent = true;
                Send(b, "OnEnable");
            }
        }

        /// <summary>Deactivating the object (not disabling the script) also stops its coroutines.</summary>
        internal static void Deactivate(MonoBehaviour b, bool stopCoroutines)
        {
            if (b.enableSent)
            {
                b.enableSent = false;
                Send(b, "OnDisable");
            }
            if (stopCoroutines)
            {
                foreach (Coroutine c in coroutines) if (ReferenceEquals(c.owner, b)) c.done = true;
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if ((object)obj == null || obj.destroyed) return;
            switch (obj)
            {
                case GameObject gameObject:
                    if (gameObject.activeInHierarchy) ActiveChanged(gameObject, false);
                    DestroyTree(gameObject);
                    gameObject.transform.Attach(null);
                    break;
                case Transform _:
                    Debug.LogError("Destroying the Transform is not allowed; destroy its GameObject.");
                    break;
                case Component component:
                    DestroyComponent(component);
                    component.gameObject.components.Remove(component);
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        private static void DestroyTree(GameObject gameObject)
        {
            foreach (Component c in gameObject.components.ToArray()) DestroyComponent(c);
            foreach (Transform child in gameObject.transform.children.ToArray()) DestroyTree(child.gameObject);
            gameObject.destroyed = true;
        }

        private static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour b)
            {
                Deactivate(b, true);
                if (b.awoken) Send(b, "OnDestroy");
            }
            c.destroyed = true;
        }
    }

    public class YieldInstruction
    {
    }

    /// <summary>
    /// A running coroutine. It resumes after Update: on the next frame after yield null (or 0 or any
    /// other value), once the unscaled time has run out after WaitForSecondsRealtime, once a web
    /// request is done after its SendWebRequest operation, once another coroutine has finished.
    /// </summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        private readonly IEnumerator routine;
        internal Func<bool> ready;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        internal void Advance()
        {
            try
            {
                if (owner.destroyed || !routine.MoveNext())
                {
                    done = true;
                    return;
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                done = true;
                return;
            }
            switch (routine.Current)
            {
                case WaitForSecondsRealtime wait:
                    float until = Time.unscaledTime + wait.seconds;
                    ready = () => Time.unscaledTime >= until;
                    break;
                case AsyncOperation operation:
                    ready = () => operation.done;
                    break;
                case Coroutine other:
                    ready = () => other.done;
                    break;
                default:
                    int frame = EngineLoop.frameCount;
                    ready = () => EngineLoop.frameCount > frame;
                    break;
            }
        }
    }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float seconds;

        public WaitForSecondsRealtime(float time)
        {
            seconds = time;
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        internal volatile bool done;
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float timeScale { get; set; } = 1;
        internal static float unscaledTime;
    }

    public static class Application
    {
        /// <summary>The setting UNITY_DATA_PATH, else "Assets" under the current directory (forward slashes, as Unity).</summary>
        public static string dataPath =>
            (Environment.GetEnvironmentVariable("UNITY_DATA_PATH") ?? Path.Combine(Directory.GetCurrentDirectory(), "Assets")).Replace('\\', '/');

        /// <summary>True from the first frame until Quit.</summary>
        public static bool isPlaying => EngineLoop.playing;
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;

        /// <summary>The host sets the screen size here (1920 x 1080 at the start).</summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }
}
