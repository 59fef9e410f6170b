// Stands in for the Unity engine: the object model (Object, GameObject, Component, Behaviour,
// MonoBehaviour, ScriptableObject, Resources). The player loop that drives it is in EngineLoop.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>Every live object, in creation order (destroyed ones are dropped at the end of a frame).</summary>
        internal static readonly List<Object> all = new List<Object>();

        internal bool destroyed;
        private string _name = "";

        public Object()
        {
            all.Add(this);
        }

        /// <summary>A component's name is its GameObject's name, as in Unity.</summary>
        public string name
        {
            get => this is Component c && (object)c.gameObject != null ? c.gameObject.name : _name;
            set { if (this is Component c && (object)c.gameObject != null) c.gameObject.name = value; else _name = value; }
        }

        /// <summary>Destroyed at the end of the current frame (of the next frame when no frame runs).</summary>
        public static void Destroy(Object obj) => Destroy(obj, 0f);

        /// <summary>Destroyed once 't' seconds of game time have passed, at the end of that frame.</summary>
        public static void Destroy(Object obj, float t)
        {
            if (obj) EngineLoop.pendingDestroys.Add((obj, Time.time + t));
        }

        public static void DestroyImmediate(Object obj) => EngineLoop.DestroyNow(obj);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Instantiate(original, position, rotation, null);

        /// <summary>
        /// Clones a GameObject (or a component's GameObject) with its children and components. Component
        /// fields that Unity serializes (public or [SerializeField]) are copied; arrays and lists get their
        /// own copy; references into the cloned hierarchy point to the clones. Position and rotation are
        /// world space; Awake runs once the clone is in place, if it is active.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if ((object)source == null)
            {
                var copy = (Object)original.MemberwiseClone();
                all.Add(copy);
                return (T)copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject clone = CloneTree(source, map);
            foreach (var pair in map)
            {
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, (Component)pair.Value, map);
            }
            clone.name = source.name + "(Clone)";
            if ((object)parent != null) clone.transform.Attach(parent);
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            if (clone.activeInHierarchy) EngineLoop.ActiveChanged(clone, true);
            return (T)map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var clone = new GameObject { name = source.name, activeSelf = source.activeSelf };
            if (source.transform is RectTransform rect) ((RectTransform)clone.AddRectTransform()).sizeDelta = rect.sizeDelta;
            clone.transform.localPosition = source.transform.localPosition;
            clone.transform.localRotation = source.transform.localRotation;
            clone.transform.localScale = source.transform.localScale;
            map[source] = clone;
            map[source.transform] = clone.transform;
            foreach (Component c in source.components.Skip(1))
            {
                Component copy = clone.Attach(c.GetType());
                if (c is Behaviour b) ((Behaviour)copy).enabledState = b.enabledState;
                map[c] = copy;
            }
            foreach (Transform child in source.transform)
            {
                CloneTree(child.gameObject, map).transform.Attach(clone.transform);
            }
            return clone;
        }

        private static readonly Dictionary<Type, FieldInfo[]> copiedFields = new Dictionary<Type, FieldInfo[]>();

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (!copiedFields.TryGetValue(from.GetType(), out FieldInfo[] fields))
            {
                var list = new List<FieldInfo>();
                for (Type t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                {
                    // The engine's own components keep their state in private fields; scripts' fields
                    // are copied as Unity serializes them.
                    bool engineType = t.Assembly == typeof(Object).Assembly;
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => !f.IsInitOnly && (f.Attributes & FieldAttributes.NotSerialized) == 0 && (engineType || f.IsPublic || f.IsDefined(typeof(SerializeField)))));
                }
                copiedFields[from.GetType()] = fields = list.ToArray();
            }
            foreach (FieldInfo f in fields)
            {
                f.SetValue(to, Remap(f.GetValue(from), map));
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o, out Object clone) ? clone : o;
                case Array array:
                    var newArray = (Array)array.Clone();
                    if (!array.GetType().GetElementType().IsValueType)
                    {
                        for (int i = 0; i < array.Length; i++) newArray.SetValue(Remap(array.GetValue(i), map), i);
                    }
                    return newArray;
                case IList list when list.GetType().IsGenericType && list.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var newList = (IList)Activator.CreateInstance(list.GetType());
                    foreach (object item in list) newList.Add(Remap(item, map));
                    return newList;
                default:
                    return value;
            }
        }

        /// <summary>The first active scene object of type T, or null.</summary>
        public static T FindObjectOfType<T>() where T : Object =>
            (T)all.FirstOrDefault(o => o is T && IsActiveSceneObject(o));

        /// <summary>Every active scene object of the type, in an array of that type (so "as X[]" works).</summary>
        public static Object[] FindObjectsOfType(Type type)
        {
            Object[] found = all.Where(o => type.IsInstanceOfType(o) && IsActiveSceneObject(o)).ToArray();
            var result = Array.CreateInstance(type, found.Length);
            Array.Copy(found, result, found.Length);
            return (Object[])result;
        }

        private static bool IsActiveSceneObject(Object o) =>
            !o.destroyed && (o is GameObject g ? g.activeInHierarchy : o is Component c && c.gameObject.activeInHierarchy);

        public static implicit operator bool(Object exists) => !CompareBaseObjects(exists, null);

        /// <summary>A destroyed object compares equal to null, as in Unity.</summary>
        public static bool operator ==(Object x, Object y) => CompareBaseObjects(x, y);

        public static bool operator !=(Object x, Object y) => !CompareBaseObjects(x, y);

        private static bool CompareBaseObjects(Object x, Object y)
        {
            bool xNull = (object)x == null || x.destroyed;
            bool yNull = (object)y == null || y.destroyed;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public override bool Equals(object other) =>
            (other == null || other is Object) && CompareBaseObjects(this, other as Object);

        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        public override string ToString() => destroyed ? "null" : name + " (" + GetType().FullName + ")";
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelf = true;
        /// <summary>Set on prefabs (EngineLoop.MakePrefab): they are assets, not in the scene, so never active.</summary>
        internal bool isPrefab;

        public GameObject()
        {
            name = "New Game Object";
            components.Add(new Transform { gameObject = this });
        }

        public Transform transform => (Transform)components[0];

        /// <summary>Whether it is active in the hierarchy (itself and all its parents).</summary>
        public bool active => activeInHierarchy;

        internal bool activeInHierarchy =>
            activeSelf && !isPrefab && ((object)transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            bool before = activeInHierarchy;
            activeSelf = value;
            if (before != activeInHierarchy) EngineLoop.ActiveChanged(this, !before);
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T found && !c.destroyed) return found;
            }
            return default;
        }

        /// <summary>
        /// Adds a component (first those its [RequireComponent] needs); Awake (and OnEnable) run at once
        /// when the object is active. Adding a RectTransform replaces the Transform, as in Unity.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(RectTransform)) return AddRectTransform();
            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (!components.Any(c => require.requiredType.IsInstanceOfType(c) && !c.destroyed)) AddComponent(require.requiredType);
            }
            Component added = Attach(componentType);
            if (added is MonoBehaviour b && activeInHierarchy) EngineLoop.Activate(b);
            return added;
        }

        /// <summary>Adds a component without sending it any message.</summary>
        internal Component Attach(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour b) EngineLoop.behaviours.Add(b);
            return c;
        }

        internal Transform AddRectTransform()
        {
            Transform old = transform;
            if (old is RectTransform) return old;
            var rect = new RectTransform { gameObject = this };
            rect.TakePlaceOf(old);
            components[0] = rect;
            old.destroyed = true;
            return rect;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        internal bool enabledState = true;

        /// <summary>Enabling or disabling an active MonoBehaviour sends OnEnable or OnDisable.</summary>
        public bool enabled
        {
            get => enabledState;
            set
            {
                if (enabledState == value) return;
                enabledState = value;
                if (this is MonoBehaviour b && (object)gameObject != null && gameObject.activeInHierarchy && b.awoken)
                {
                    if (value) EngineLoop.Activate(b);
                    else EngineLoop.Deactivate(b, false);
                }
            }
        }

        internal bool isActiveAndEnabled => enabledState && !destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, enableSent;

        /// <summary>Runs the routine up to its first yield now; the loop resumes it (see EngineLoop).</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            EngineLoop.coroutines.Add(coroutine);
            coroutine.Advance();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine.done = true;
        }
    }

    public class ScriptableObject : Object
    {
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones and prefabs included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Object.all.Where(o => o is T && !o.destroyed).Cast<T>().ToArray();
    }
}
