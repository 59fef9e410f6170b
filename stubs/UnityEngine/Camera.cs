// Stands in for the Unity engine: Camera. It renders nothing; its settings are kept, and its
// projection is real perspective math (Unity's conventions) because the scripts cull and place
// things with it.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        SolidColor = 2,
    }

    public enum RenderingPath
    {
        VertexLit = 0,
    }

    [Flags]
    public enum DepthTextureMode
    {
        Depth = 1,
    }

    public class Camera : Behaviour
    {
        public enum MonoOrStereoscopicEye
        {
            Mono = 2,
        }

        private float nearClipPlane = 0.3f, farClipPlane = 1000f;

        /// <summary>The first enabled camera on an active object, in the order they were added.</summary>
        public static Camera main => (Camera)Object.all.FirstOrDefault(o => o is Camera c && c.isActiveAndEnabled);

        public float fieldOfView { get; set; } = 60f;
        public float depth { get; set; }
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; }
        public RenderingPath renderingPath { get; set; }
        public DepthTextureMode depthTextureMode { get; set; }
        /// <summary>When set, the screen is this texture (its size is the pixel size).</summary>
        public RenderTexture targetTexture { get; set; }

        private float pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        private float pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        private float aspect => pixelWidth / pixelHeight;
        private float tanHalfFov => MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2);

        /// <summary>OpenGL-style perspective projection, as Unity gives it.</summary>
        public Matrix4x4 projectionMatrix => new Matrix4x4
        {
            m00 = 1 / (tanHalfFov * aspect),
            m11 = 1 / tanHalfFov,
            m22 = -(farClipPlane + nearClipPlane) / (farClipPlane - nearClipPlane),
            m23 = -2 * farClipPlane * nearClipPlane / (farClipPlane - nearClipPlane),
            m32 = -1,
        };

        /// <summary>World to camera space, where the camera looks down -z (as in OpenGL and Unity).</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                Vector3 p = transform.position, r = transform.right, u = transform.up, f = transform.forward;
                return new Matrix4x4
                {
                    m00 = r.x, m01 = r.y, m02 = r.z, m03 = -Vector3.Dot(r, p),
                    m10 = u.x, m11 = u.y, m12 = u.z, m13 = -Vector3.Dot(u, p),
                    m20 = -f.x, m21 = -f.y, m22 = -f.z, m23 = Vector3.Dot(f, p),
                    m33 = 1,
                };
            }
        }

        /// <summary>Takes the other camera's settings and its place (world position and rotation).</summary>
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView;
            depth = other.depth;
            backgroundColor = other.backgroundColor;
            clearFlags = other.clearFlags;
            renderingPath = other.renderingPath;
            depthTextureMode = other.depthTextureMode;
            targetTexture = other.targetTexture;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            transform.position = other.transform.position;
            transform.rotation = other.transform.rotation;
        }

        public void SetReplacementShader(Shader shader, string replacementTag) { }

        /// <summary>Pixels from the bottom left; z is the distance in front of the camera in world units.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Transform.Inverse(transform.rotation) * (position - transform.position);
            return new Vector3(
                (local.x / (local.z * tanHalfFov * aspect) + 1) / 2 * pixelWidth,
                (local.y / (local.z * tanHalfFov) + 1) / 2 * pixelHeight,
                local.z);
        }

        /// <summary>The ray from the near plane through the pixel (z is ignored).</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            Vector3 local = new Vector3((pos.x / pixelWidth * 2 - 1) * tanHalfFov * aspect, (pos.y / pixelHeight * 2 - 1) * tanHalfFov, 1);
            Vector3 direction = transform.rotation * local;
            return new Ray(transform.position + direction * nearClipPlane, direction);
        }

        /// <summary>
        /// The corners of the viewport part of the view at distance z, in the camera's local space
        /// (bottom-left, top-left, top-right, bottom-right).
        /// </summary>
        public void CalculateFrustumCorners(Rect viewport, float z, MonoOrStereoscopicEye eye, Vector3[] outCorners)
        {
            float halfHeight = tanHalfFov * z, halfWidth = halfHeight * aspect;
            Vector3 Corner(float vx, float vy) => new Vector3((vx * 2 - 1) * halfWidth, (vy * 2 - 1) * halfHeight, z);
            outCorners[0] = Corner(viewport.x, viewport.y);
            outCorners[1] = Corner(viewport.x, viewport.y + viewport.height);
            outCorners[2] = Corner(viewport.x + viewport.width, viewport.y + viewport.height);
            outCorners[3] = Corner(viewport.x + viewport.width, viewport.y);
        }
    }
}
