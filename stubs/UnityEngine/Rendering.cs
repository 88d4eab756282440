// Stand-in for Unity's rendering: renderers, materials, shaders, textures, cameras, particle systems and
// meshes hold what is set on them; nothing is drawn. Texture2D keeps real pixels.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4, BGRA32 = 14 }
    public enum FilterMode { Bilinear = 1 }
    public enum TextureWrapMode { Clamp = 1 }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        // One number per property name, the same for the whole run.
        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) { id = Ids.Count + 1; Ids[name] = id; }
            return id;
        }

        /// <summary>
        /// Always makes a new shader with that name; Unity returns null when no shader of that name
        /// exists.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    // Its properties are the ones that have been given a value (HasProperty answers from those).
    public class Material : Object
    {
        Dictionary<int, Color> _colors = new Dictionary<int, Color>();
        Dictionary<int, Texture> _textures = new Dictionary<int, Texture>();
        Dictionary<int, Vector2> _offsets = new Dictionary<int, Vector2>();

        Shader _shader;

        public Material(Shader shader) { _shader = shader; name = shader != null ? shader.name : ""; }
        internal Material(Material source) { CopyFrom(source); name = source.name; }

        void CopyFrom(Material m)
        {
            _shader = m._shader;
            _colors = new Dictionary<int, Color>(m._colors);
            _textures = new Dictionary<int, Texture>(m._textures);
            _offsets = new Dictionary<int, Vector2>(m._offsets);
        }

        internal override Object CloneShallow()
        {
            var c = (Material)base.CloneShallow();
            c.CopyFrom(this);
            return c;
        }

        /// <summary>
        /// Unity answers HasProperty from the shader's declared properties, so a property that has
        /// never been set is false here but can be true in Unity.
        /// </summary>
        public bool HasProperty(int id) => _colors.ContainsKey(id) || _textures.ContainsKey(id) || _offsets.ContainsKey(id);
        public void SetColor(int id, Color c) => _colors[id] = c;
        public void SetColor(string name, Color c) => SetColor(Shader.PropertyToID(name), c);
        public Color GetColor(int id) => _colors.TryGetValue(id, out Color c) ? c : default;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetTexture(string name, Texture t) => _textures[Shader.PropertyToID(name)] = t;
        public void SetTextureOffset(string name, Vector2 offset) => _offsets[Shader.PropertyToID(name)] = offset;
        public Texture mainTexture => _textures.TryGetValue(Shader.PropertyToID("_MainTex"), out Texture t) ? t : null;
    }

    public class Renderer : Component
    {
        Material[] _mats = new Material[0];
        Material _own;

        public bool enabled { get; set; } = true;
        public Material sharedMaterial
        {
            get => _mats.Length > 0 ? _mats[0] : null;
            set { if (_mats.Length == 0) _mats = new Material[1]; _mats[0] = value; }
        }
        public Material[] sharedMaterials => (Material[])_mats.Clone();

        // This renderer's own copy, made the first time it is asked for (as Unity does).
        public Material material
        {
            get
            {
                Material m = sharedMaterial;
                if (m == null || ReferenceEquals(m, _own)) return m;
                _own = new Material(m) { name = m.name + " (Instance)" };
                sharedMaterial = _own;
                return _own;
            }
        }

        internal override Object CloneShallow()
        {
            var c = (Renderer)base.CloneShallow();
            c._mats = (Material[])_mats.Clone();
            c._own = null;
            return c;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; } = new Transform[0];
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color32[] _px;
        readonly TextureFormat _format;

        /// <summary>
        /// mipChain is ignored: only one level of pixels is kept, while Unity allocates a mip chain
        /// when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _format = format;
            _px = new Color32[width * height];
        }

        internal override Object CloneShallow()
        {
            var c = (Texture2D)base.CloneShallow();
            c._px = (Color32[])_px.Clone();
            return c;
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != _px.Length) throw new ArgumentException("SetPixels32 called with invalid number of pixels in the array");
            Array.Copy(colors, _px, _px.Length);
        }

        public Color32[] GetPixels32() => (Color32[])_px.Clone();

        // Raw bytes in the texture's own format, row by row from the bottom, 4 bytes a pixel.
        public void LoadRawTextureData(IntPtr data, int size)
        {
            if (size < _px.Length * 4) throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            var raw = new byte[_px.Length * 4];
            Marshal.Copy(data, raw, 0, raw.Length);
            bool bgra = _format == TextureFormat.BGRA32;
            for (int i = 0; i < _px.Length; i++)
            {
                byte a0 = raw[i * 4], a1 = raw[(i * 4) + 1], a2 = raw[(i * 4) + 2], a3 = raw[(i * 4) + 3];
                _px[i] = bgra ? new Color32(a2, a1, a0, a3) : new Color32(a0, a1, a2, a3);
            }
        }

        public void Apply(bool updateMipmaps) { }    // pixels are already where a reader finds them
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }   // nothing is drawn here
    }

    public class Camera : Behaviour
    {
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
    }

    public class ParticleSystem : Component
    {
        internal int emitted;
        /// <summary>
        /// Only counts the requested particles; Unity spawns that many particles in the system.
        /// </summary>
        public void Emit(int count) => emitted += count;
    }
}

namespace UnityEngine.Rendering
{
    // The mod opens this namespace without using anything from it; a using needs it to exist.
    internal static class NamespaceMarker { }
}
