// Stand-in for the Unity engine's shaders, materials, textures, asset bundles and device info: plain records, no drawing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Clamp = 1 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0, ARGBHalf = 2, Default = 7, DefaultHDR = 9, RGHalf = 13, RHalf = 15, R8 = 16 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum CubemapFace { Unknown = -1 }

    public class UnityException : Exception { }

    /// <summary>Values set on a material or property block by property id; ints are kept as floats, as the engine does.</summary>
    internal sealed class PropertyStore
    {
        internal readonly Dictionary<int, object> Values = new Dictionary<int, object>();
        internal void Set(int id, object value) => Values[id] = value;
        internal T Get<T>(int id) => Values.TryGetValue(id, out object v) && v is T t ? t : default;
        internal PropertyStore Copy() { var c = new PropertyStore(); foreach (var p in Values) c.Values[p.Key] = p.Value; return c; }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        static readonly List<Shader> All = new List<Shader>();
        internal static readonly PropertyStore Globals = new PropertyStore();

        /// <summary>Made by asset bundles; hosts may make shaders with it too.</summary>
        public Shader(string name, int passCount = 1) { this.name = name; this.passCount = passCount; All.Add(this); }
        /// <summary>Settable by hosts to stand for a shader the device cannot run.</summary>
        public bool isSupported { get; set; } = true;
        public int passCount { get; }

        /// <summary>A live shader of that name; the game's build holds every shader it asks for, so a missing one is made.</summary>
        public static Shader Find(string name) => All.FirstOrDefault(s => s != null && s.name == name) ?? new Shader(name);

        protected override void OnObjectDestroyed() => All.Remove(this);

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }

        public static void SetGlobalVector(int nameID, Vector4 value) => Globals.Set(nameID, value);
        public static Vector4 GetGlobalVector(int nameID) => Globals.Get<Vector4>(nameID);
        public static void SetGlobalTexture(int nameID, Texture value) => Globals.Set(nameID, value);
        public static Texture GetGlobalTexture(int nameID) => Globals.Get<Texture>(nameID);
    }

    public class Material : Object
    {
        readonly PropertyStore _values = new PropertyStore();
        readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }

        public void SetFloat(int nameID, float value) => _values.Set(nameID, value);
        public void SetInt(int nameID, int value) => _values.Set(nameID, (float)value);
        public void SetVector(int nameID, Vector4 value) => _values.Set(nameID, value);
        public void SetVectorArray(int nameID, Vector4[] values) => _values.Set(nameID, (Vector4[])values.Clone());
        public void SetMatrix(int nameID, Matrix4x4 value) => _values.Set(nameID, value);
        public void SetTexture(int nameID, Texture value) => _values.Set(nameID, value);
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);

        // Read-back, as the engine offers it (by id or by name).
        public float GetFloat(int nameID) => _values.Get<float>(nameID);
        public int GetInt(int nameID) => (int)_values.Get<float>(nameID);
        public Vector4 GetVector(int nameID) => _values.Get<Vector4>(nameID);
        public Vector4[] GetVectorArray(int nameID) => (Vector4[])_values.Get<Vector4[]>(nameID)?.Clone();
        public Matrix4x4 GetMatrix(int nameID) => _values.Get<Matrix4x4>(nameID);
        public Texture GetTexture(int nameID) => _values.Get<Texture>(nameID);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public int GetInt(string name) => GetInt(Shader.PropertyToID(name));
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4[] GetVectorArray(string name) => GetVectorArray(Shader.PropertyToID(name));
        public Matrix4x4 GetMatrix(string name) => GetMatrix(Shader.PropertyToID(name));
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
    }

    public sealed class MaterialPropertyBlock
    {
        PropertyStore _values = new PropertyStore();
        public void SetInt(int nameID, int value) => _values.Set(nameID, (float)value);
        public void SetVector(int nameID, Vector4 value) => _values.Set(nameID, value);
        public void SetBuffer(int nameID, ComputeBuffer value) => _values.Set(nameID, value);

        // Read-back (GetBuffer is the stand-in's own, for hosts).
        public int GetInt(int nameID) => (int)_values.Get<float>(nameID);
        public Vector4 GetVector(int nameID) => _values.Get<Vector4>(nameID);
        public ComputeBuffer GetBuffer(int nameID) => _values.Get<ComputeBuffer>(nameID);

        /// <summary>The copy a command buffer keeps, as the engine copies a block when a draw is recorded.</summary>
        internal MaterialPropertyBlock Copy() => new MaterialPropertyBlock { _values = _values.Copy() };
    }

    public class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
        public TextureDimension dimension { get; set; } = TextureDimension.Tex2D;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D s_white;
        readonly Color[] _pixels;

        /// <summary>
        /// The mipChain argument is ignored in this stub, which keeps a single level of width times
        /// height pixels, unlike Unity, where true also allocates the smaller mip levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat;
            _pixels = new Color[width * height];
        }

        public TextureFormat format { get; }

        public static Texture2D whiteTexture
        {
            get
            {
                if (s_white != null) return s_white;
                s_white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                for (int i = 0; i < s_white._pixels.Length; i++) s_white._pixels[i] = Color.white;
                return s_white;
            }
        }

        // Coordinates outside the texture are clamped.
        int Index(int x, int y) => Mathf.Clamp(x, 0, width - 1) + Mathf.Clamp(y, 0, height - 1) * width;
        public void SetPixel(int x, int y, Color color) => _pixels[Index(x, y)] = color;
        /// <summary>
        /// The wrapMode is ignored in this stub and out-of-range coordinates are always clamped,
        /// unlike Unity, where GetPixel clamps or repeats them according to the texture's wrap
        /// mode.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[Index(x, y)];
        /// <summary>
        /// Does nothing in this stub, because pixels are only kept in the array, unlike Unity,
        /// where Apply uploads the changed pixels to the graphics device.
        /// </summary>
        public void Apply() { }
    }

    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height) : this()
        {
            this.width = width; this.height = height; graphicsFormat = GraphicsFormat.R8G8B8A8_UNorm;
            dimension = TextureDimension.Tex2D; volumeDepth = 1; msaaSamples = 1; autoGenerateMips = true;
        }

        public int width { get; set; }
        public int height { get; set; }
        public GraphicsFormat graphicsFormat { get; set; }
        public int depthBufferBits { get; set; }
        public TextureDimension dimension { get; set; }
        public int volumeDepth { get; set; }
        public int msaaSamples { get; set; }
        public bool sRGB { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool useDynamicScale { get; set; }
    }

    public class RenderTexture : Texture
    {
        bool _created;
        readonly bool _byGraphicsFormat;

        /// <summary>
        /// The mipCount argument is not stored in this stub, unlike Unity, where it sets how many
        /// mip levels the texture gets.
        /// </summary>
        public RenderTexture(int width, int height, int depth, GraphicsFormat format, int mipCount)
        {
            this.width = width; this.height = height; this.depth = depth; graphicsFormat = format; _byGraphicsFormat = true;
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.width = width; this.height = height; this.depth = depth; this.format = format; sRGB = readWrite == RenderTextureReadWrite.sRGB;
        }

        public RenderTexture(RenderTextureDescriptor desc)
        {
            width = desc.width; height = desc.height; depth = desc.depthBufferBits; graphicsFormat = desc.graphicsFormat; _byGraphicsFormat = true;
            dimension = desc.dimension; volumeDepth = desc.volumeDepth; antiAliasing = desc.msaaSamples; sRGB = desc.sRGB;
            useMipMap = desc.useMipMap; autoGenerateMips = desc.autoGenerateMips; useDynamicScale = desc.useDynamicScale;
        }

        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public GraphicsFormat graphicsFormat { get; set; }
        public RenderTextureFormat format { get; set; }
        public int volumeDepth { get; set; } = 1;
        public int antiAliasing { get; set; } = 1;
        public bool sRGB { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public bool useDynamicScale { get; set; }
        public bool bindTextureMS { get; set; }

        /// <summary>Fails, as the device would, for an empty size, an unsupported format, or a cube that is not square, too large, or an array not in sixes.</summary>
        public bool Create()
        {
            if (_created) return true;
            bool cube = dimension == TextureDimension.Cube || dimension == TextureDimension.CubeArray;
            bool formatOk = _byGraphicsFormat ? SystemInfo.IsFormatSupported(graphicsFormat, FormatUsage.Render) : SystemInfo.SupportsRenderTextureFormat(format);
            _created = this != null && width > 0 && height > 0 && formatOk
                && (!cube || (width == height && width <= SystemInfo.maxCubemapSize))
                && (dimension != TextureDimension.CubeArray || (volumeDepth > 0 && volumeDepth % 6 == 0));
            return _created;
        }

        public bool IsCreated() => _created;
        public void Release() => _created = false;

        protected override void OnObjectDestroyed()
        {
            _created = false;
            if (ReferenceEquals(active, this)) active = null;
        }
    }

    /// <summary>The device. Hosts may set the device type, the cube size and the formats it lacks.</summary>
    public static class SystemInfo
    {
        /// <summary>
        /// Stays at Vulkan until a host sets it in this stub, unlike Unity, where the property is
        /// read-only and reports the graphics API the player is running on.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Vulkan;
        public static int maxCubemapSize { get; set; } = 16384;
        public static readonly HashSet<GraphicsFormat> UnsupportedFormats = new HashSet<GraphicsFormat>();
        public static readonly HashSet<RenderTextureFormat> UnsupportedRenderTextureFormats = new HashSet<RenderTextureFormat>();

        /// <summary>
        /// The usage argument is ignored in this stub, so a format passes for every usage unless it
        /// is None or listed as unsupported, unlike Unity, which answers per usage and can report a
        /// format as samplable but not renderable.
        /// </summary>
        public static bool IsFormatSupported(GraphicsFormat format, FormatUsage usage) => format != GraphicsFormat.None && !UnsupportedFormats.Contains(format);
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => !UnsupportedRenderTextureFormats.Contains(format);
    }

    /// <summary>
    /// Reads the placeholder bundle: UTF-8 text whose first line is "PlaceholderAssetBundle", then lines
    /// "Shader &lt;passCount&gt; &lt;name&gt;"; '#' starts a comment line. Anything else is not a bundle.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        const string Magic = "PlaceholderAssetBundle";
        static readonly List<AssetBundle> Loaded = new List<AssetBundle>();
        readonly List<Object> _assets = new List<Object>();
        string _text;

        AssetBundle() { }

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null || binary.Length == 0) return null;
            string text;
            try { text = new UTF8Encoding(false, true).GetString(binary).Replace("\r", ""); }
            catch (ArgumentException) { return null; }
            string[] lines = text.Split('\n');
            if (lines[0].Trim() != Magic) return null;
            var bundle = new AssetBundle { _text = text };
            foreach (string raw in lines.Skip(1))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                string[] parts = line.Split(new[] { ' ' }, 3);
                if (parts.Length != 3 || parts[0] != "Shader" || !int.TryParse(parts[1], out int passes) || passes < 1) return null;
                bundle._assets.Add(new Shader(parts[2].Trim(), passes));
            }
            if (Loaded.Any(b => b._text == text))
            {
                Debug.LogError("The AssetBundle can't be loaded because another AssetBundle with the same files is already loaded.");
                return null;
            }
            Loaded.Add(bundle);
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object => _assets.OfType<T>().FirstOrDefault(a => a != null && a.name == name);
        public T[] LoadAllAssets<T>() where T : Object => _assets.OfType<T>().Where(a => a != null).ToArray();

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (Object a in _assets) DestroyImmediate(a);
            DestroyImmediate(this);
        }

        protected override void OnObjectDestroyed() => Loaded.Remove(this);

        internal static void UnloadAll() { foreach (AssetBundle b in Loaded.ToList()) b.Unload(true); }
    }

    public static partial class EngineHost
    {
        /// <summary>Puts the rendering stand-ins back to a fresh start: device info, globals, records, loaded bundles.</summary>
        public static void ResetRendering()
        {
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
            SystemInfo.maxCubemapSize = 16384;
            SystemInfo.UnsupportedFormats.Clear();
            SystemInfo.UnsupportedRenderTextureFormats.Clear();
            Shader.Globals.Values.Clear();
            RenderTexture.active = null;
            Graphics.Commands.Clear();
            GL.ResetState();
            AssetBundle.UnloadAll();
        }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0, R8G8B8A8_UNorm = 8, R16G16B16A16_SFloat = 48, R32_SFloat = 49, R32G32_SFloat = 50, R32G32B32A32_SFloat = 52
    }

    public enum FormatUsage { Sample = 0, Render = 3 }
}
