// Stand-in for the Unity engine's rendering types (meshes, materials, textures, renderers,
// lights, cameras, LOD groups). They hold the data the plug-in reads and writes (vertex, index
// and pixel arrays, material properties); nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { ARGB32 = 5, RGB24 = 3, RGBA32 = 4, DXT1 = 10, DXT5 = 12 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum LightType { Spot, Directional, Point, Area }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();
        /// <summary>A shader by name; the host names the shaders its materials use.</summary>
        public static Shader Find(string name)
        {
            // An unknown name creates a new shader here. Unity returns null when it finds no
            // shader of that name.
            if (!Known.TryGetValue(name, out var s)) Known[name] = s = new Shader { name = name };
            return s;
        }
        public static int PropertyToID(string name) => name.GetHashCode();
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        private readonly HashSet<string> _properties = new HashSet<string>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        /// <summary>A material whose shader declares <paramref name="properties"/>.</summary>
        public Material(Shader shader, params string[] properties) { this.shader = shader; name = shader?.name ?? ""; foreach (var p in properties) _properties.Add(p); }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            foreach (var kv in source._colors) _colors[kv.Key] = kv.Value;
            foreach (var kv in source._textures) _textures[kv.Key] = kv.Value;
            foreach (var kv in source._floats) _floats[kv.Key] = kv.Value;
            _properties.UnionWith(source._properties); _keywords.UnionWith(source._keywords);
        }
        public bool HasProperty(string name) => _properties.Contains(name);
        public Color GetColor(string name) => _colors.TryGetValue(name, out var c) ? c : Color.clear;
        public void SetColor(string name, Color c) { if (HasProperty(name)) _colors[name] = c; }
        public Texture GetTexture(string name) => _textures.TryGetValue(name, out var t) ? t : null;
        public void SetTexture(string name, Texture t) { if (HasProperty(name)) _textures[name] = t; }
        public float GetFloat(string name) => _floats.TryGetValue(name, out var f) ? f : 0f;
        public void SetFloat(string name, float f) { if (HasProperty(name)) _floats[name] = f; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public void EnableKeyword(string k) => _keywords.Add(k);
        public void DisableKeyword(string k) => _keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => _keywords.Contains(k);
        internal override Object CloneObject(Transform parent) => new Material(this) { name = name + "(Clone)" };
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public virtual bool isReadable => true;
        internal Color32[] data;

        /// <summary>Point-sampled pixel at (x, y) of a w x h target covering this texture.</summary>
        internal Color32 Sample(int x, int y, int w, int h) =>
            data[Math.Min(height - 1, y * height / h) * width + Math.Min(width - 1, x * width / w)];
    }

    public sealed class Texture2D : Texture
    {
        private readonly bool _readable;
        public TextureFormat format { get; }
        public int mipmapCount { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width; this.height = height; format = textureFormat; _readable = true;
            data = Enumerable.Repeat(new Color32(205, 205, 205, 255), width * height).ToArray();
            mipmapCount = mipChain ? 1 + (int)Math.Log2(Math.Max(1, Math.Max(width, height))) : 1;
        }
        /// <summary>A texture with the given pixels; <paramref name="readable"/> false is like a texture not marked Read/Write.</summary>
        public Texture2D(int width, int height, Color32[] pixels, bool readable) : this(width, height)
        {
            data = (Color32[])pixels.Clone(); _readable = readable;
        }
        public override bool isReadable => _readable;
        private void CheckReadable() { if (!_readable) throw new UnityException($"Texture '{name}' is not readable"); }
        public Color32[] GetPixels32() { CheckReadable(); return (Color32[])data.Clone(); }
        public Color[] GetPixels() { CheckReadable(); return data.Select(c => (Color)c).ToArray(); }
        /// <summary>
        /// Coordinates out of range are always clamped here. Unity clamps or repeats them according
        /// to wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) { CheckReadable(); return data[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)]; }
        public void SetPixels32(Color32[] pixels) { CheckReadable(); if (pixels.Length != data.Length) throw new ArgumentException("pixel count"); data = (Color32[])pixels.Clone(); }
        public void SetPixels(Color[] pixels) => SetPixels32(pixels.Select(c => (Color32)c).ToArray());
        public void SetPixel(int x, int y, Color c) { CheckReadable(); data[y * width + x] = c; }
        public void Apply() { }

        /// <summary>The pixels as a PNG file (8-bit RGBA, rows from the top).</summary>
        public byte[] EncodeToPNG()
        {
            var raw = new System.IO.MemoryStream();
            for (int y = height - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < width; x++) { var c = data[y * width + x]; raw.Write(new[] { c.r, c.g, c.b, c.a }, 0, 4); }
            }
            var packed = new System.IO.MemoryStream();
            using (var z = new System.IO.Compression.ZLibStream(packed, System.IO.Compression.CompressionLevel.Optimal, true)) raw.WriteTo(z);
            var png = new System.IO.MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var header = new byte[13];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
            header[8] = 8; header[9] = 6;
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", packed.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void Chunk(System.IO.Stream s, string type, byte[] body)
        {
            var head = new byte[8];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(head, body.Length);
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            s.Write(head, 0, 8); s.Write(body, 0, body.Length);
            var crc = new byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(crc, Crc(head.Skip(4).Concat(body)));
            s.Write(crc, 0, 4);
        }

        private static uint Crc(IEnumerable<byte> bytes)
        {
            uint c = 0xFFFFFFFF;
            foreach (var b in bytes) { c ^= b; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1; }
            return ~c;
        }
        /// <summary>
        /// This does nothing. Unity uploads the pixels, and with makeNoLongerReadable true it frees
        /// the CPU copy so the texture stops being readable. Here the texture stays readable.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        public bool Reinitialize(int w, int h) { width = w; height = h; data = new Color32[w * h]; return true; }
        /// <summary>Copies from the active render texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active ?? throw new UnityException("ReadPixels: no active render texture");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    data[(destY + y) * width + destX + x] = rt.data[((int)source.y + y) * rt.width + (int)source.x + x];
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        private RenderTexture(int w, int h) { width = w; height = h; data = new Color32[w * h]; }
        /// <summary>
        /// Depth, format and read/write mode are ignored, and each call creates a new texture.
        /// Unity may return a pooled one.
        /// </summary>
        public static RenderTexture GetTemporary(int w, int h, int depth, RenderTextureFormat format, RenderTextureReadWrite rw) => new RenderTexture(w, h);
        public static void ReleaseTemporary(RenderTexture rt) => Destroy(rt);
    }

    public static class Graphics
    {
        /// <summary>Draws <paramref name="source"/> into <paramref name="dest"/>, scaled to its size.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Pixels are point-sampled whatever the source's filterMode, unlike Unity's GPU blit.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.data[y * dest.width + x] = source.Sample(x, y, dest.width, dest.height);
        }
    }

    public sealed class UnityException : Exception { public UnityException(string m) : base(m) { } }

    public sealed class Mesh : Object
    {
        private List<int[]> _submeshes = new List<int[]> { new int[0] };
        public bool isReadable { get; set; } = true;
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int vertexCount => vertices.Length;
        public int[] triangles
        {
            get => _submeshes.SelectMany(s => s).ToArray();
            set { _submeshes = new List<int[]> { (int[])value.Clone() }; }
        }
        public int subMeshCount
        {
            get => _submeshes.Count;
            set { while (_submeshes.Count < value) _submeshes.Add(new int[0]); if (_submeshes.Count > value) _submeshes.RemoveRange(value, _submeshes.Count - value); }
        }
        public int[] GetTriangles(int submesh) => (int[])_submeshes[submesh].Clone();
        public int[] GetIndices(int submesh) => GetTriangles(submesh);
        public void SetTriangles(int[] tris, int submesh) => _submeshes[submesh] = (int[])tris.Clone();
        public void SetTriangles(List<int> tris, int submesh) => SetTriangles(tris.ToArray(), submesh);
        public Bounds bounds
        {
            get
            {
                if (vertices.Length == 0) return default;
                var b = new Bounds(vertices[0], Vector3.zero);
                foreach (var v in vertices) b.Encapsulate(v);
                return b;
            }
        }
        public void RecalculateBounds() { }
        internal override Object CloneObject(Transform parent) => new Mesh
        {
            name = name + "(Clone)", isReadable = isReadable, vertices = (Vector3[])vertices.Clone(), normals = (Vector3[])normals.Clone(),
            uv = (Vector2[])uv.Clone(), _submeshes = _submeshes.Select(s => (int[])s.Clone()).ToList()
        };
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// This returns the shared mesh itself. In Unity, reading mesh gives a copy owned by this
        /// filter, so edits to it do not reach other users of the shared mesh.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])(value ?? new Material[0]).Clone(); }
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set => _materials = new[] { value }; }
        /// <summary>Instance materials: the first read replaces shared ones with copies owned by this renderer.</summary>
        public Material[] materials
        {
            get { if (!_instanced) { _materials = _materials.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray(); _instanced = true; } return (Material[])_materials.Clone(); }
            set => sharedMaterials = value;
        }
        private bool _instanced;
        public Material material { get => materials.FirstOrDefault(); set => sharedMaterial = value; }
        public virtual Bounds bounds
        {
            get
            {
                var mesh = (this as SkinnedMeshRenderer)?.sharedMesh ?? GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null || mesh.vertexCount == 0) return new Bounds(transform.position, Vector3.zero);
                var b = new Bounds(transform.TransformPoint(mesh.vertices[0]), Vector3.zero);
                foreach (var v in mesh.vertices) b.Encapsulate(transform.TransformPoint(v));
                return b;
            }
        }
        /// <summary>
        /// This checks only enabled and active state. Unity's isVisible is true only while some
        /// camera sees the renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        internal override Component CopyComponent() { var r = (Renderer)base.CopyComponent(); r._materials = (Material[])_materials.Clone(); return r; }
    }
    public sealed class MeshRenderer : Renderer { }
    public sealed class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh { get; set; } }
    public sealed class ParticleSystemRenderer : Renderer { }
    public sealed class LineRenderer : Renderer { }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; set; }
        public Rect rect { get; set; }
        /// <summary>
        /// The pivot is dropped here. Unity keeps it on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D tex, Rect rect, Vector2 pivot) => new Sprite { texture = tex, rect = rect };
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// Unity takes the first enabled camera tagged MainCamera. This stub does not check whether
        /// the camera is enabled.
        /// </summary>
        public static Camera main => FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.CompareTag("MainCamera"));
        public float fieldOfView { get; set; } = 65f;
        public float nearClipPlane { get; set; } = 0.1f;
        public float farClipPlane { get; set; } = 1000f;
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float height, Renderer[] renderers) { screenRelativeTransitionHeight = height; this.renderers = renderers; }
    }

    public sealed class LODGroup : Component
    {
        private LOD[] _lods = new LOD[0];
        public int lodCount => _lods.Length;
        public bool enabled { get; set; } = true;
        public LOD[] GetLODs() => (LOD[])_lods.Clone();
        public void SetLODs(LOD[] lods) => _lods = (LOD[])lods.Clone();
        public void RecalculateBounds() { }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
