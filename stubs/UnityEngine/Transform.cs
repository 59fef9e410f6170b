// Stands in for the Unity engine: Transform and RectTransform, the hierarchy with local and world
// position, rotation and scale (world = parent world * local translation, rotation, scale).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;
        private Transform _parent;
        internal List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }

        public Vector3 position
        {
            get => (object)_parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = (object)_parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => (object)_parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = (object)_parent == null ? value : Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => ToEuler(rotation);
            set => rotation = Quaternion.Euler(value.x, value.y, value.z);
        }

        public Vector3 localEulerAngles
        {
            get => ToEuler(_localRotation);
            set => _localRotation = Quaternion.Euler(value.x, value.y, value.z);
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        /// <summary>
        /// Read-only in this stub, while Unity's parent property can also be set.
        /// </summary>
        public Transform parent => _parent;

        /// <summary>Moves under a new parent (null: the scene root) keeping the world position, rotation and scale.</summary>
        public void SetParent(Transform parent)
        {
            if (ReferenceEquals(parent, _parent)) return;
            Vector3 worldPosition = position, worldScale = LossyScale();
            Quaternion worldRotation = rotation;
            bool before = gameObject.activeInHierarchy;
            Attach(parent);
            position = worldPosition;
            rotation = worldRotation;
            localScale = (object)parent == null ? worldScale : Divide(worldScale, parent.LossyScale());
            if (before != gameObject.activeInHierarchy) EngineLoop.ActiveChanged(gameObject, !before);
        }

        /// <summary>Re-links the hierarchy only; local values stay.</summary>
        internal void Attach(Transform parent)
        {
            _parent?.children.Remove(this);
            _parent = parent;
            parent?.children.Add(this);
        }

        /// <summary>Turns forward toward the point (world up stays up); no turn when the point is here.</summary>
        public void LookAt(Vector3 worldPosition)
        {
            Vector3 direction = worldPosition - position;
            if (direction != Vector3.zero) rotation = Quaternion.LookRotation(direction);
        }

        public Transform GetChild(int index) => children[index];

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = _localPosition + _localRotation * Scale(_localScale, position);
            return (object)_parent == null ? p : _parent.TransformPoint(p);
        }

        /// <summary>Rotated and scaled, not moved.</summary>
        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 v = _localRotation * Scale(_localScale, vector);
            return (object)_parent == null ? v : _parent.TransformVector(v);
        }

        /// <summary>
        /// Internal in this stub, while Unity's InverseTransformPoint is public.
        /// </summary>
        internal Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = (object)_parent == null ? position : _parent.InverseTransformPoint(position);
            return Divide(Inverse(_localRotation) * (p - _localPosition), _localScale);
        }

        public void SetAsFirstSibling()
        {
            // A root transform keeps its place in this stub, unlike Unity, which reorders root
            // objects among the scene's roots; SetAsLastSibling below does the same.
            if ((object)_parent == null) return;
            _parent.children.Remove(this);
            _parent.children.Insert(0, this);
        }

        public void SetAsLastSibling()
        {
            if ((object)_parent == null) return;
            _parent.children.Remove(this);
            _parent.children.Add(this);
        }

        /// <summary>The children in sibling order.</summary>
        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < children.Count; i++) yield return children[i];
        }

        /// <summary>Takes over another transform's place: its local values, parent and children.</summary>
        internal void TakePlaceOf(Transform old)
        {
            _localPosition = old._localPosition;
            _localRotation = old._localRotation;
            _localScale = old._localScale;
            _parent = old._parent;
            if ((object)_parent != null) _parent.children[_parent.children.IndexOf(old)] = this;
            children = old.children;
            foreach (Transform child in children) child._parent = this;
        }

        private Vector3 LossyScale() =>
            (object)_parent == null ? _localScale : Scale(_parent.LossyScale(), _localScale);

        private static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        private static Vector3 Divide(Vector3 a, Vector3 b) => new Vector3(a.x / b.x, a.y / b.y, a.z / b.z);

        internal static Quaternion Inverse(Quaternion q)
        {
            float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            return new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }

        /// <summary>Unity's Euler angles (z, then x, then y) in degrees, each in 0..360.</summary>
        private static Vector3 ToEuler(Quaternion q)
        {
            float sinX = 2 * (q.w * q.x - q.y * q.z);
            float x, y, z;
            if (MathF.Abs(sinX) < 0.9999f)
            {
                x = MathF.Asin(sinX);
                y = MathF.Atan2(2 * (q.x * q.z + q.w * q.y), 1 - 2 * (q.x * q.x + q.y * q.y));
                z = MathF.Atan2(2 * (q.x * q.y + q.w * q.z), 1 - 2 * (q.x * q.x + q.z * q.z));
            }
            else
            {
                // Looking straight up or down: the y and z turns coincide, so all of it goes to y.
                x = MathF.CopySign(MathF.PI / 2, sinX);
                y = MathF.Atan2(-2 * (q.x * q.z - q.w * q.y), 1 - 2 * (q.y * q.y + q.z * q.z));
                z = 0;
            }
            return new Vector3(Degrees(x), Degrees(y), Degrees(z));
        }

        private static float Degrees(float radians)
        {
            float d = radians * (180f / MathF.PI) % 360f;
            return d < 0 ? d + 360f : d;
        }
    }

    /// <summary>A UI transform: the pivot is in the middle and the anchors together, so sizeDelta is the size.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);

        public Rect rect => new Rect(-sizeDelta.x / 2, -sizeDelta.y / 2, sizeDelta.x, sizeDelta.y);

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.x, r.y, 0));
            fourCornersArray[1] = TransformPoint(new Vector3(r.x, r.y + r.height, 0));
            fourCornersArray[2] = TransformPoint(new Vector3(r.x + r.width, r.y + r.height, 0));
            fourCornersArray[3] = TransformPoint(new Vector3(r.x + r.width, r.y, 0));
        }
    }
}
