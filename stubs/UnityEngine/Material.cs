// Stand-in of the Unity engine: shaders, materials, textures, sprites, PNG decoding and JsonUtility.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        public Shader() { }
        public Shader(string name) { this.name = name; }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        int? queue;
        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; queue = source.queue;
            foreach (var p in source.properties) properties[p.Key] = p.Value;
            keywords.UnionWith(source.keywords);
        }
        public Shader shader { get; set; }
        /// <summary>
        /// When unset, this reads 2000 whatever the shader is, while Unity reads the shader's own
        /// queue.
        /// </summary>
        public int renderQueue { get => queue ?? 2000; set => queue = value; }
        // A material has the properties its shader declared; the stand-in's shaders declare them by being set.
        public bool HasProperty(string name) => properties.ContainsKey(name);
        public void SetTexture(string name, Texture value) => properties[name] = value;
        public void SetColor(string name, Color value) => properties[name] = value;
        public void SetFloat(string name, float value) => properties[name] = value;
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        Color32[] pixels;
        public TextureFormat format { get; private set; }
        public bool linear { get; }
        public int mipmapCount { get; private set; }
        public bool isReadable { get; private set; } = true;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width; this.height = height; format = textureFormat; this.linear = linear;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(width, height), 2)) : 1;
            pixels = new Color32[width * height];
            name = "";
        }
        static Texture2D Solid(string name, Color32 c) { var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name }; t.SetPixels32(Enumerable.Repeat(c, 16).ToArray()); t.Apply(false, true); return t; }
        static Texture2D black, white, normal;
        public static Texture2D blackTexture => black ?? (black = Solid("UnityBlack", new Color32(0, 0, 0, 0)));
        public static Texture2D whiteTexture => white ?? (white = Solid("UnityWhite", new Color32(255, 255, 255, 255)));
        public static Texture2D normalTexture => normal ?? (normal = Solid("UnityNormalMap", new Color32(128, 128, 255, 255)));

        void CheckReadable() { if (!isReadable) throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts."); }
        public Color32[] GetPixels32() { CheckReadable(); return (Color32[])pixels.Clone(); }
        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != width * height) throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data available in the source array.");
            pixels = (Color32[])colors.Clone();
        }
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { CheckReadable(); if (makeNoLongerReadable) isReadable = false; }

        // Decodes a PNG or JPG; rows are stored bottom-up, as Unity stores them.
        internal bool Load(byte[] data, bool markNonReadable)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data ?? Array.Empty<byte>(), ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            // A failed decode returns false and leaves the texture untouched here, while Unity's
            // LoadImage also replaces the texture's contents with a small placeholder image.
            if (image == null || image.Width <= 0 || image.Height <= 0) return false;
            width = image.Width; height = image.Height;
            pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int s = ((height - 1 - y) * width + x) * 4;
                    pixels[y * width + x] = new Color32(image.Data[s], image.Data[s + 1], image.Data[s + 2], image.Data[s + 3]);
                }
            // The format is always RGBA32 here, while Unity gives ARGB32 for a PNG and RGB24 for a
            // JPG.
            format = TextureFormat.RGBA32;
            isReadable = !markNonReadable;
            return true;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) => tex.Load(data, markNonReadable);
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.Load(data, false);
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        /// <summary>
        /// pixelsPerUnit is dropped here, while Unity uses it to size the sprite's bounds in world
        /// units.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (!texture) throw new ArgumentNullException(nameof(texture));
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), name = texture.name };
        }
    }

    public class UnityException : Exception { public UnityException(string message) : base(message) { } }

    // Public fields only, as JsonUtility serializes them.
    public static class JsonUtility
    {
        static readonly Newtonsoft.Json.JsonSerializerSettings settings = new Newtonsoft.Json.JsonSerializerSettings
        {
            ContractResolver = new FieldsOnly(),
            MissingMemberHandling = Newtonsoft.Json.MissingMemberHandling.Ignore,
        };
        sealed class FieldsOnly : Newtonsoft.Json.Serialization.DefaultContractResolver
        {
            /// <summary>
            /// type.GetField finds only public fields, so private fields marked [SerializeField]
            /// are skipped here, while JsonUtility fills them.
            /// </summary>
            protected override IList<Newtonsoft.Json.Serialization.JsonProperty> CreateProperties(Type type, Newtonsoft.Json.MemberSerialization memberSerialization)
                => base.CreateProperties(type, memberSerialization).Where(p => type.GetField(p.UnderlyingName) != null).ToList();
        }
        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            try { return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json, settings); }
            catch (Newtonsoft.Json.JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }
    }
}
