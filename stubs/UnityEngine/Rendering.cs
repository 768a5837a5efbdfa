// Stand-in for Unity's drawing types: meshes, materials, shaders, textures with real pixels, renderers, LODs, lights, cameras. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
    public enum IndexFormat { UInt32 = 1 }
}

namespace UnityEngine
{
    public struct BoneWeight
    {
        public float weight0;
        public int boneIndex0;
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0], _normals = new Vector3[0];
        private Vector4[] _tangents = new Vector4[0];
        private Vector2[][] _uvs = new Vector2[8][];
        private List<int[]> _subMeshes = new List<int[]> { new int[0] };
        private Matrix4x4[] _bindposes = new Matrix4x4[0];
        private BoneWeight[] _boneWeights = new BoneWeight[0];
        private Bounds _bounds;
        public Mesh() { }
        // Stand-in: settable so a test can make an unreadable mesh.
        public bool isReadable { get; set; } = true;
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get => _bounds; set => _bounds = value; }
        public int subMeshCount
        {
            get => _subMeshes.Count;
            set { while (_subMeshes.Count < value) _subMeshes.Add(new int[0]); if (value >= 0 && value < _subMeshes.Count) _subMeshes.RemoveRange(value, _subMeshes.Count - value); }
        }
        private static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();
        public Vector3[] vertices { get => Copy(_vertices); set => _vertices = Copy(value); }
        public Vector3[] normals { get => Copy(_normals); set => _normals = Copy(value); }
        public Vector2[] uv { get => Copy(_uvs[0]); set => _uvs[0] = Copy(value); }
        public int[] triangles { get => _subMeshes.SelectMany(s => s).ToArray(); set { _subMeshes = new List<int[]> { Copy(value) }; } }
        public Matrix4x4[] bindposes { get => Copy(_bindposes); set => _bindposes = Copy(value); }
        public BoneWeight[] boneWeights { get => Copy(_boneWeights); set => _boneWeights = Copy(value); }
        public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) => _uvs[channel] = uvs.ToArray();
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);
        /// <summary>
        /// A submesh index past the end grows subMeshCount to fit, and indices are never checked
        /// against the vertex count, unlike Unity, which reports an error in both cases.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh)
        {
            if (submesh >= _subMeshes.Count) subMeshCount = submesh + 1;
            _subMeshes[submesh] = Copy(triangles);
        }
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { _bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            _bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            var tris = triangles;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                var f = Vector3.Cross(_vertices[tris[i + 1]] - _vertices[tris[i]], _vertices[tris[i + 2]] - _vertices[tris[i]]);
                n[tris[i]] += f; n[tris[i + 1]] += f; n[tris[i + 2]] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }
        public void RecalculateTangents()
        {
            var uv = _uvs[0];
            var t = new Vector3[_vertices.Length];
            var tris = triangles;
            if (uv != null && uv.Length == _vertices.Length)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    Vector3 e1 = _vertices[b] - _vertices[a], e2 = _vertices[c] - _vertices[a];
                    Vector2 d1 = uv[b] - uv[a], d2 = uv[c] - uv[a];
                    float r = d1.x * d2.y - d2.x * d1.y;
                    if (Math.Abs(r) < 1e-12f) continue;
                    var s = (e1 * d2.y - e2 * d1.y) / r;
                    t[a] += s; t[b] += s; t[c] += s;
                }
            var result = new Vector4[_vertices.Length];
            for (int i = 0; i < result.Length; i++)
            {
                var n = i < _normals.Length ? _normals[i] : Vector3.up;
                var o = Vector3.ProjectOnPlane(t[i], n).normalized;
                if (o == Vector3.zero) o = Vector3.Cross(n, Math.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                // The w component is always 1 here, while Unity sets it to 1 or -1 from the UV
                // handedness.
                result[i] = new Vector4(o.x, o.y, o.z, 1f);
            }
            _tangents = result;
        }
        internal override void OnCloned()
        {
            _uvs = (Vector2[][])_uvs.Clone();
            _subMeshes = new List<int[]>(_subMeshes);
        }

        private static readonly Dictionary<PrimitiveType, Mesh> Primitives = new Dictionary<PrimitiveType, Mesh>();
        // The shared mesh of a primitive: its bounding box's corners and faces, named after the shape.
        internal static Mesh Primitive(PrimitiveType type)
        {
            if (Primitives.TryGetValue(type, out var m) && m) return m;
            var size = type switch
            {
                PrimitiveType.Capsule => new Vector3(1, 2, 1), PrimitiveType.Cylinder => new Vector3(1, 2, 1),
                PrimitiveType.Plane => new Vector3(10, 0, 10), PrimitiveType.Quad => new Vector3(1, 1, 0), _ => Vector3.one
            };
            var h = size * 0.5f;
            m = new Mesh { name = type.ToString() };
            var v = new List<Vector3>();
            // Unlike Unity's built-in primitives, which are tessellated shapes with UVs, every
            // type here gets the same eight shared corners and no UVs, so spheres and capsules
            // come out as boxes.
            for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z));
            m._vertices = v.ToArray();
            m._subMeshes[0] = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            m.RecalculateNormals();
            m.RecalculateBounds();
            return Primitives[type] = m;
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();
        internal readonly HashSet<string> _properties = new HashSet<string> { "_Color", "_MainTex" };
        private Shader() { }
        public static Shader Find(string name)
        {
            // Any name gives a shader here, made on first request and reused after, while Unity
            // returns null for a shader it cannot find; only "Standard" gets more than _Color and
            // _MainTex.
            if (Known.TryGetValue(name, out var s) && s) return s;
            s = new Shader { name = name };
            if (name == "Standard")
                foreach (var p in new[] { "_Cutoff", "_Glossiness", "_Metallic", "_MetallicGlossMap", "_BumpMap", "_BumpScale", "_EmissionColor", "_EmissionMap", "_OcclusionMap" })
                    s._properties.Add(p);
            return Known[name] = s;
        }
    }

    public class Material : Object
    {
        private Shader _shader;
        private Dictionary<string, object> _props = new Dictionary<string, object>();
        private static Material _default;
        internal static Material Default => _default ? _default : _default = new Material(Shader.Find("Standard")) { name = "Default-Material" };

        public Material(Shader shader) => _shader = shader;
        public Material(Material source)
        {
            _shader = source._shader;
            _props = new Dictionary<string, object>(source._props);
            renderQueue = source.renderQueue;
            name = source.name;
        }
        internal override void OnCloned() => _props = new Dictionary<string, object>(_props);
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
        /// <summary>
        /// True for any name ever set on this material even when its shader lacks it, whereas Unity
        /// asks only the shader.
        /// </summary>
        public bool HasProperty(string name) => _props.ContainsKey(name) || (_shader is not null && _shader._properties.Contains(name));
        private T Get<T>(string name, T fallback) => _props.TryGetValue(name, out var v) && v is T t ? t : fallback;
        public void SetFloat(string name, float value) => _props[name] = value;
        public void SetColor(string name, Color value) => _props[name] = value;
        public Color GetColor(string name) => Get(name, name == "_Color" ? Color.white : default(Color));
        public void SetTexture(string name, Texture value) => _props[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public void SetTextureScale(string name, Vector2 value) { var st = ST(name); _props[name + "_ST"] = new Vector4(value.x, value.y, st.z, st.w); }
        public Vector2 GetTextureScale(string name) => ST(name);
        public void SetTextureOffset(string name, Vector2 value) { var st = ST(name); _props[name + "_ST"] = new Vector4(st.x, st.y, value.x, value.y); }
        public Vector2 GetTextureOffset(string name) { var st = ST(name); return new Vector2(st.z, st.w); }
        private Vector4 ST(string name) => Get(name + "_ST", new Vector4(1, 1, 0, 0));
    }

    public enum FilterMode { Bilinear = 1 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default, sRGB = 2 }

    public class Texture : Object
    {
        internal int _w, _h;
        internal Color[] _px = new Color[0];
        public virtual int width { get => _w; set => _w = value; }
        public virtual int height { get => _h; set => _h = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        internal void Allocate(int w, int h) { _w = w; _h = h; _px = new Color[Math.Max(0, w * h)]; }
        internal override void OnCloned() => _px = (Color[])_px.Clone();
        internal Color At(int x, int y)
        {
            if (_w <= 0 || _h <= 0) return default;
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % _w) + _w) % _w; y = ((y % _h) + _h) % _h; }
            else { x = Mathf.Clamp(x, 0, _w - 1); y = Mathf.Clamp(y, 0, _h - 1); }
            return _px[y * _w + x];
        }
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// This flag is never read, so pixel calls keep working after Apply with
        /// makeNoLongerReadable true, where Unity throws because the texture is no longer readable.
        /// </summary>
        private bool _readable = true;
        public TextureFormat format { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// mipChain is ignored and no mip levels exist, whereas Unity allocates a mip chain when it
        /// is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Allocate(width, height); format = textureFormat; }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < _w && y < _h) _px[y * _w + x] = color; }
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var r = new Color[blockWidth * blockHeight];
            // A block reaching outside the texture is filled by wrapping or clamping through At,
            // where Unity reports an error for an out-of-bounds block.
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = At(x + i, y + j);
            return r;
        }
        public void SetPixels(Color[] colors) => SetPixels(0, 0, _w, _h, colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            if (colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        public Color32[] GetPixels32() => _px.Select(c => (Color32)c).ToArray();
        public void SetPixels32(Color32[] colors) => SetPixels(colors.Select(c => (Color)c).ToArray());
        // Copies a block of the active render texture's pixels into this texture.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var from = RenderTexture.active;
            // With no active render texture this copies nothing, whereas Unity reads from the
            // screen; pixels outside the source are skipped without the error Unity reports.
            if (from is null) return;
            int sx = (int)source.x, sy = (int)source.y;
            for (int j = 0; j < (int)source.height; j++) for (int i = 0; i < (int)source.width; i++)
                    if (sx + i >= 0 && sy + j >= 0 && sx + i < from._w && sy + j < from._h) SetPixel(destX + i, destY + j, from._px[(sy + j) * from._w + sx + i]);
        }
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) _readable = false; }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { Allocate(width, height); this.depth = depth; this.format = format; }
        /// <summary>
        /// Every call makes a new texture, while Unity hands out pooled ones.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default) =>
            new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
        /// <summary>
        /// The texture is destroyed at once rather than returned to Unity's pool, and active is
        /// cleared if it pointed here.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { if (ReferenceEquals(active, temp)) active = null; DestroyImmediate(temp); }
    }

    public static class Graphics
    {
        // Copies the source's pixels into the destination, scaled by nearest sampling.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Unlike Unity's Blit, dest is not made the active render texture afterwards.
            if (source is null || dest is null) return;
            for (int y = 0; y < dest._h; y++)
                for (int x = 0; x < dest._w; x++)
                {
                    int sx = source._w == 0 ? 0 : x * source._w / dest._w, sy = source._h == 0 ? 0 : y * source._h / dest._h;
                    dest._px[y * dest._w + x] = source._px.Length > 0 ? source._px[sy * source._w + sx] : default;
                }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit };
    }

    public class Renderer : Component
    {
        private bool _enabled = true;
        private Material[] _materials = new Material[0];
        private bool _instanced;
        public bool enabled { get => _enabled; set => _enabled = value; }
        public bool forceRenderingOff { get; set; }
        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set { if (_materials.Length == 0) _materials = new[] { value }; else { _materials = (Material[])_materials.Clone(); _materials[0] = value; } }
        }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        // The first read makes this renderer its own copies of its materials.
        public Material[] materials
        {
            get
            {
                if (!_instanced)
                {
                    _materials = _materials.Select(m => m ? new Material(m) { name = m.name + " (Instance)" } : m).ToArray();
                    _instanced = true;
                }
                return (Material[])_materials.Clone();
            }
            set { _materials = value == null ? new Material[0] : (Material[])value.Clone(); _instanced = true; }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public enum SkinQuality { }

    public class SkinnedMeshRenderer : Renderer
    {
        private Transform[] _bones = new Transform[0];
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get => (Transform[])_bones.Clone(); set => _bones = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight, fadeTransitionWidth;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; fadeTransitionWidth = 0f; }
    }

    public class LODGroup : Component
    {
        private LOD[] _lods = new LOD[0];
        public LOD[] GetLODs() => (LOD[])_lods.Clone();
        public void SetLODs(LOD[] lods) => _lods = lods == null ? new LOD[0] : (LOD[])lods.Clone();
    }

    public enum LightType { Point = 2 }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    /// <summary>
    /// This stub has none of Unity's camera members; only its Behaviour base shows through.
    /// </summary>
    public class Camera : Behaviour
    {
    }
}
