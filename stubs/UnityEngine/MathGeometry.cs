// Stands in for the Unity engine: Plane, Ray, Rect, Bounds and RaycastHit.
using System;

namespace UnityEngine
{
    public struct Plane
    {
        private Vector3 _normal;
        private float _distance;

        /// <summary>Plane through 'inPoint' facing 'inNormal'.</summary>
        public Plane(Vector3 inNormal, Vector3 inPoint)
        {
            _normal = inNormal.normalized;
            _distance = -Vector3.Dot(_normal, inPoint);
        }

        /// <summary>Plane through three points; seen from the front they run clockwise.</summary>
        public Plane(Vector3 a, Vector3 b, Vector3 c) : this(Vector3.Cross(b - a, c - a), a) { }

        public Vector3 normal => _normal;

        public float GetDistanceToPoint(Vector3 point) => Vector3.Dot(_normal, point) + _distance;

        public Vector3 ClosestPointOnPlane(Vector3 point) => point - _normal * GetDistanceToPoint(point);

        /// <summary>True when both points are in front of the plane, or both are not.</summary>
        public bool SameSide(Vector3 inPt0, Vector3 inPt1)
        {
            float d0 = GetDistanceToPoint(inPt0), d1 = GetDistanceToPoint(inPt1);
            return (d0 > 0 && d1 > 0) || (d0 <= 0 && d1 <= 0);
        }

        /// <summary>Distance along the ray to the plane; false when parallel or behind the origin.</summary>
        public bool Raycast(Ray ray, out float enter)
        {
            float along = Vector3.Dot(ray.direction, _normal);
            float toPlane = -Vector3.Dot(ray.origin, _normal) - _distance;
            if (MathF.Abs(along) < 8 * float.Epsilon)
            {
                enter = 0;
                return false;
            }
            enter = toPlane / along;
            return enter > 0;
        }
    }

    public struct Ray
    {
        private Vector3 _origin, _direction;

        public Ray(Vector3 origin, Vector3 direction) { _origin = origin; _direction = direction.normalized; }

        public Vector3 origin => _origin;
        public Vector3 direction => _direction;

        public Vector3 GetPoint(float distance) => _origin + _direction * distance;
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        public float xMin => x;
        public float yMin => y;
    }

    public struct Bounds
    {
        public Vector3 center, size;

        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    }

    public struct RaycastHit
    {
        public Vector3 point;
    }
}
