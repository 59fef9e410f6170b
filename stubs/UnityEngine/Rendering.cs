// Stands in for the Unity engine: what draws or runs on the GPU. Nothing is drawn or dispatched here;
// the objects keep what is set on them (materials their values, compute buffers their data and
// counters, textures their pixels, meshes their vertices and triangles), so the scripts' own code runs
// up to the draw and dispatch calls. Also Physics (no colliders here, so rays hit nothing), Light,
// DynamicGI, Canvas, Sprite and Event.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }

        public static void Blit(Texture source, RenderTexture dest, Material mat) { }

        public static void CopyTexture(Texture src, Texture dst) { }

        public static void DrawTexture(Rect screenRect, Texture texture) { }

        /// <summary>The arguments buffer of the last indirect draw; for the host's log.</summary>
        public static ComputeBuffer indirectArguments { get; private set; }

        public static void DrawMeshInstancedIndirect(Mesh mesh, int submeshIndex, Material material, Bounds bounds, ComputeBuffer bufferWithArgs) =>
            indirectArguments = bufferWithArgs;
    }

    public enum ComputeBufferType
    {
        Append = 2,
        IndirectArguments = 256,
    }

    public sealed class ComputeBuffer : IDisposable
    {
        private byte[] data;
        private uint counter;

        public ComputeBuffer(int count, int stride) : this(count, stride, default) { }

        public ComputeBuffer(int count, int stride, ComputeBufferType type)
        {
            data = new byte[count * stride];
        }

        public void Release() => data = null;

        public void Dispose() => Release();

        /// <summary>Copies the array's bytes in.</summary>
        public void SetData(Array data) => Copy(data, true);

        /// <summary>Copies the buffer's bytes out into the array.</summary>
        public void GetData(Array data) => Copy(data, false);

        private void Copy(Array array, bool into)
        {
            int bytes = Math.Min(array.Length * Marshal.SizeOf(array.GetType().GetElementType()), data.Length);
            GCHandle handle = GCHandle.Alloc(array, GCHandleType.Pinned);
            try
            {
                if (into) Marshal.Copy(handle.AddrOfPinnedObject(), data, 0, bytes);
                else Marshal.Copy(data, 0, handle.AddrOfPinnedObject(), bytes);
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>Sets an append buffer's counter.</summary>
        public void SetCounterValue(uint counterValue) => counter = counterValue;

        /// <summary>Writes src's counter into dst at the byte offset.</summary>
        public static void CopyCount(ComputeBuffer src, ComputeBuffer dst, int dstOffsetBytes) =>
            BitConverter.TryWriteBytes(dst.data.AsSpan(dstOffsetBytes), src.counter);
    }

    public class ComputeShader : Object
    {
        private readonly List<string> kernels = new List<string>();
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        /// <summary>A kernel's index, numbered in the order the kernels are first asked for.</summary>
        public int FindKernel(string name)
        {
            if (!kernels.Contains(name)) kernels.Add(name);
            return kernels.IndexOf(name);
        }

        public void SetFloat(string name, float val) => values[name] = val;

        public void SetFloats(string name, params float[] values) => this.values[name] = values;

        public void SetInt(string name, int val) => values[name] = val;

        public void SetVector(string name, Vector4 val) => values[name] = val;

        public void SetBuffer(int kernelIndex, string name, ComputeBuffer buffer) => values[kernelIndex + "/" + name] = buffer;

        public void SetTexture(int kernelIndex, string name, Texture texture) => values[kernelIndex + "/" + name] = texture;

        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) { }

        public void DispatchIndirect(int kernelIndex, ComputeBuffer argsBuffer) { }
    }

    public class Shader : Object
    {
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values;

        public Material(Shader shader)
        {
            values = new Dictionary<string, object>();
        }

        /// <summary>A copy with the source's values (what Renderer.material makes).</summary>
        internal Material(Material source)
        {
            values = new Dictionary<string, object>(source.values);
            name = source.name;
        }

        public void SetFloat(string name, float value) => values[name] = value;

        public void SetVector(string name, Vector4 value) => values[name] = value;

        public void SetTexture(string name, Texture value) => values[name] = value;

        public void SetBuffer(string name, ComputeBuffer value) => values[name] = value;

        /// <summary>The host sets colours here, as in the inspector.</summary>
        public void SetColor(string name, Color value) => values[name] = value;

        public Color GetColor(string name) => values.TryGetValue(name, out object value) && value is Color c ? c : default;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void SetFloat(string name, float value) => values[name] = value;

        public void SetInt(string name, int value) => values[name] = value;
    }

    public class Mesh : Object
    {
        /// <summary>The host fills these (one submesh).</summary>
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];

        public uint GetIndexCount(int submesh) => (uint)triangles.Length;

        public void GetVertices(List<Vector3> vertices)
        {
            vertices.Clear();
            vertices.AddRange(this.vertices);
        }

        public void GetTriangles(List<int> triangles, int submesh)
        {
            triangles.Clear();
            triangles.AddRange(this.triangles);
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material _sharedMaterial;
        [NonSerialized] private Material ownMaterial;
        private Dictionary<string, object> block = new Dictionary<string, object>();

        public Material sharedMaterial { get => _sharedMaterial; set => _sharedMaterial = value; }

        /// <summary>This renderer's own copy of the shared material, made on first use, as in Unity.</summary>
        public Material material
        {
            get
            {
                if (ownMaterial == null || !ReferenceEquals(ownMaterial, _sharedMaterial))
                {
                    _sharedMaterial = ownMaterial = _sharedMaterial == null ? new Material((Shader)null) : new Material(_sharedMaterial);
                }
                return ownMaterial;
            }
            set => _sharedMaterial = value;
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.values.Clear();
            foreach (var pair in block) properties.values[pair.Key] = pair.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = new Dictionary<string, object>(properties.values);
    }

    public class MeshRenderer : Renderer
    {
    }

    public enum TextureFormat
    {
        RGBA32 = 4,
        RGBAHalf = 17,
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        ARGBHalf = 2,
    }

    public class Texture : Object
    {
        private protected int _width, _height;

        public int width => _width;
        public int height => _height;
    }

    /// <summary>Keeps its pixels (row by row from the bottom); Apply (the upload to the GPU) has nothing to do.</summary>
    public class Texture2D : Texture
    {
        private Color[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            _width = width;
            _height = height;
            pixels = new Color[width * height];
        }

        public void Apply() { }

        public Color[] GetPixels() => (Color[])pixels.Clone();

        public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));

        /// <summary>Coordinates outside the texture wrap around (Unity's default repeat mode).</summary>
        public void SetPixel(int x, int y, Color color) => pixels[(y % _height + _height) % _height * _width + (x % _width + _width) % _width] = color;

        /// <summary>Reads from RenderTexture.active, whose pixels live on the GPU: nothing to read here, the pixels stay.</summary>
        public void ReadPixels(Rect source, int destX, int destY) { }

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) { }

        /// <summary>New size; the contents are undefined afterwards (here: cleared), as in Unity.</summary>
        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            _width = width;
            _height = height;
            pixels = new Color[width * height];
            return true;
        }
    }

    /// <summary>A GPU texture: it has a size, no pixels here.</summary>
    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            _width = width;
            _height = height;
        }

        public static RenderTexture active { get; set; }

        public bool Create() => true;

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
            new RenderTexture(width, height, depthBuffer, format);

        public static void ReleaseTemporary(RenderTexture temp) => Object.DestroyImmediate(temp);
    }

    public class Sprite : Object
    {
        /// <summary>The texture the sprite shows.</summary>
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture };
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo) => Raycast(origin, direction, out hitInfo, Mathf.Infinity);

        /// <summary>There are no colliders here, so nothing is hit.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return false;
        }
    }

    public class Light : Behaviour
    {
    }

    public static class DynamicGI
    {
        /// <summary>Baked global illumination is not computed here.</summary>
        public static void SetEmissive(Renderer renderer, Color color) { }
    }

    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
    }

    public enum EventType
    {
        Repaint = 7,
    }

    /// <summary>The GUI event being handled: set while OnGUI runs, null otherwise.</summary>
    public class Event
    {
        public static Event current { get; internal set; }

        public EventType type { get; internal set; }
    }
}
