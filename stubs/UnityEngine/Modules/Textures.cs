// Stand-in for the Unity engine's materials, shaders, textures, render textures, Graphics.Blit,
// sprites and PNG encoding, written for this project. Textures hold real pixels in memory; nothing
// is uploaded or drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's textures, materials and sprites on the CPU: each texture keeps a flat Color
    /// array, bottom row first, which GetPixel, SetPixels, Blit, ReadPixels and the PNG encoder and
    /// decoder all index as y * width + x. ReadPixels copies from whatever RenderTexture.active
    /// holds, so that must be set first. Engine.Resetting clears the shader cache, the active
    /// render texture and the temporary pool. Materials keep properties in dictionaries by kind,
    /// and the integer-ID accessors find a name by hashing the keys already stored.
    /// </summary>
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBAHalf = 17, RGBAFloat = 20, BC7 = 25 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, ARGBFloat = 11, R8 = 16, DefaultHDR = 9 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        static Shader() { Engine.Resetting += () => { lock (found) found.Clear(); }; }

        public int renderQueue { get; set; } = 2000;
        /// <summary>
        /// Always true here, whereas Unity reports whether the shader can run on the current
        /// hardware.
        /// </summary>
        public bool isSupported => true;

        /// <summary>The shader of that name; the same object for the same name.</summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            lock (found)
            {
                // Any name yields a shader here, whereas Unity's Shader.Find returns null for a
                // shader it cannot find.
                if (!found.TryGetValue(name, out Shader shader) || shader == null)
                    found[name] = shader = new Shader { name = name };
                return shader;
            }
        }

        public static int PropertyToID(string name) => Animator.StringToHash(name);
    }

    /// <summary>Named colour, float, vector and texture properties plus keywords.</summary>
    public class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        readonly Dictionary<string, Vector2> scales = new Dictionary<string, Vector2>();
        readonly Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>();
        readonly HashSet<string> keywords = new HashSet<string>();
        Shader shaderValue;
        int queue = -1;

        public Material(Shader shader)
        {
            shaderValue = shader;
            name = shader != null ? shader.name : "";
            colors["_Color"] = Color.white;
            textures["_MainTex"] = null;
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            name = source.name;
            shaderValue = source.shaderValue;
            queue = source.queue;
            foreach (var p in source.colors) colors[p.Key] = p.Value;
            foreach (var p in source.floats) floats[p.Key] = p.Value;
            foreach (var p in source.vectors) vectors[p.Key] = p.Value;
            foreach (var p in source.textures) textures[p.Key] = p.Value;
            foreach (var p in source.scales) scales[p.Key] = p.Value;
            foreach (var p in source.offsets) offsets[p.Key] = p.Value;
            keywords.UnionWith(source.keywords);
        }

        public Shader shader { get => shaderValue; set => shaderValue = value; }
        public int renderQueue
        {
            get => queue >= 0 ? queue : shaderValue != null ? shaderValue.renderQueue : 2000;
            set => queue = value;
        }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
        public string[] shaderKeywords
        {
            get { var a = new string[keywords.Count]; keywords.CopyTo(a); return a; }
            set { keywords.Clear(); if (value != null) keywords.UnionWith(value); }
        }
        public bool enableInstancing { get; set; }
        /// <summary>
        /// Always one pass here, whereas Unity gives the pass count of the material's shader.
        /// </summary>
        public int passCount => 1;

        public bool HasProperty(string name)
            => name != null && (colors.ContainsKey(name) || floats.ContainsKey(name) || vectors.ContainsKey(name) || textures.ContainsKey(name));
        public bool HasProperty(int nameID) => Find(nameID) != null;
        public bool HasColor(string name) => colors.ContainsKey(name);
        public bool HasFloat(string name) => floats.ContainsKey(name);
        public bool HasTexture(string name) => textures.ContainsKey(name);

        public void SetColor(string name, Color value) => colors[name] = value;
        /// <summary>
        /// An ID that matches no stored name is kept under its decimal string, so the string
        /// getters don't see a value set this way, unlike Unity, where the ID and the name reach
        /// the same property.
        /// </summary>
        public void SetColor(int nameID, Color value) => colors[Find(nameID) ?? nameID.ToString()] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : new Color(0f, 0f, 0f, 0f);
        public Color GetColor(int nameID) => GetColor(Find(nameID) ?? "");
        public void SetFloat(string name, float value) => floats[name] = value;
        public void SetFloat(int nameID, float value) => floats[Find(nameID) ?? nameID.ToString()] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out float f) ? f : 0f;
        public float GetFloat(int nameID) => GetFloat(Find(nameID) ?? "");
        public void SetInt(string name, int value) => SetFloat(name, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetInteger(string name, int value) => SetFloat(name, value);
        public int GetInteger(string name) => (int)GetFloat(name);
        public void SetVector(string name, Vector4 value) => vectors[name] = value;
        public Vector4 GetVector(string name) => vectors.TryGetValue(name, out Vector4 v) ? v : default;
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public void SetTexture(int nameID, Texture value) => textures[Find(nameID) ?? nameID.ToString()] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out Texture t) ? t : null;
        public Texture GetTexture(int nameID) => GetTexture(Find(nameID) ?? "");
        public string[] GetTexturePropertyNames() => new List<string>(textures.Keys).ToArray();
        public void GetTexturePropertyNames(List<string> outNames) { outNames.Clear(); outNames.AddRange(textures.Keys); }
        public void SetTextureScale(string name, Vector2 value) => scales[name] = value;
        public Vector2 GetTextureScale(string name) => scales.TryGetValue(name, out Vector2 v) ? v : Vector2.one;
        public void SetTextureOffset(string name, Vector2 value) => offsets[name] = value;
        public Vector2 GetTextureOffset(string name) => offsets.TryGetValue(name, out Vector2 v) ? v : Vector2.zero;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void CopyPropertiesFromMaterial(Material mat)
        {
            foreach (var p in mat.colors) colors[p.Key] = p.Value;
            foreach (var p in mat.floats) floats[p.Key] = p.Value;
            foreach (var p in mat.vectors) vectors[p.Key] = p.Value;
            foreach (var p in mat.textures) textures[p.Key] = p.Value;
        }

        string Find(int id)
        {
            foreach (string key in colors.Keys) if (Shader.PropertyToID(key) == id) return key;
            foreach (string key in floats.Keys) if (Shader.PropertyToID(key) == id) return key;
            foreach (string key in vectors.Keys) if (Shader.PropertyToID(key) == id) return key;
            foreach (string key in textures.Keys) if (Shader.PropertyToID(key) == id) return key;
            return null;
        }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        /// <summary>
        /// U and V share one wrap mode here, so setting wrapModeU also changes V, whereas Unity
        /// keeps the two axes separately.
        /// </summary>
        public TextureWrapMode wrapModeU { get => wrapMode; set => wrapMode = value; }
        public TextureWrapMode wrapModeV { get => wrapMode; set => wrapMode = value; }
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public int mipmapCount { get; protected set; } = 1;
        public virtual bool isReadable => true;
        /// <summary>True when the texture's colour data are sRGB (not created as linear).</summary>
        public bool isDataSRGB { get; protected set; } = true;
        public Vector2 texelSize => new Vector2(width > 0 ? 1f / width : 0f, height > 0 ? 1f / height : 0f);

        internal Color[] pixels = new Color[0];

        internal void Allocate(int w, int h)
        {
            width = Math.Max(0, w);
            height = Math.Max(0, h);
            pixels = new Color[width * height];
        }

        internal Color Texel(int x, int y)
        {
            if (width == 0 || height == 0) return new Color(0f, 0f, 0f, 0f);
            x = Wrap(x, width); y = Wrap(y, height);
            return pixels[y * width + x];
        }

        int Wrap(int v, int size)
        {
            if (wrapMode == TextureWrapMode.Repeat) { v %= size; return v < 0 ? v + size : v; }
            return v < 0 ? 0 : v >= size ? size - 1 : v;
        }

        /// <summary>Bilinear sample at normalized coordinates, texel centres at (i + 0.5) / size.</summary>
        internal Color Sample(float u, float v)
        {
            if (width == 0 || height == 0) return new Color(0f, 0f, 0f, 0f);
            float fx = u * width - 0.5f, fy = v * height - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color a = Color.Lerp(Texel(x0, y0), Texel(x0 + 1, y0), tx);
            Color b = Color.Lerp(Texel(x0, y0 + 1), Texel(x0 + 1, y0 + 1), tx);
            return Color.Lerp(a, b, ty);
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat;
            isDataSRGB = !linear;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(width, height)), 2)) : 1;
            Allocate(width, height);
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
            : this(width, height, textureFormat, mipCount != 1, linear) { }

        public static Texture2D whiteTexture => Filled(Color.white);
        public static Texture2D blackTexture => Filled(new Color(0f, 0f, 0f, 1f));

        static Texture2D Filled(Color c)
        {
            var t = new Texture2D(4, 4);
            for (int i = 0; i < t.pixels.Length; i++) t.pixels[i] = c;
            return t;
        }

        public TextureFormat format { get; private set; }
        bool readable = true;
        public override bool isReadable => readable;

        public Color GetPixel(int x, int y) => Texel(x, y);
        /// <summary>
        /// The mip level is ignored here and in the other mip overloads, since only one level of
        /// pixels exists even when mipmapCount is larger, whereas Unity reads the chosen mip.
        /// </summary>
        public Color GetPixel(int x, int y, int mipLevel) => Texel(x, y);
        public Color GetPixelBilinear(float u, float v) => Sample(u, v);
        public Color GetPixelBilinear(float u, float v, int mipLevel) => Sample(u, v);

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            pixels[y * width + x] = color;
        }

        public void SetPixel(int x, int y, Color color, int mipLevel) => SetPixel(x, y, color);

        public Color[] GetPixels() => (Color[])pixels.Clone();
        public Color[] GetPixels(int miplevel) => GetPixels();

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight, int miplevel = 0)
        {
            var block = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    block[j * blockWidth + i] = Texel(x + i, y + j);
            return block;
        }

        public void SetPixels(Color[] colors) => SetPixels(0, 0, width, height, colors);
        public void SetPixels(Color[] colors, int miplevel) => SetPixels(colors);

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors, int miplevel = 0)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }

        public Color32[] GetPixels32() => GetPixels32(0);

        public Color32[] GetPixels32(int miplevel)
        {
            var result = new Color32[pixels.Length];
            for (int i = 0; i < pixels.Length; i++) result[i] = ToColor32(pixels[i]);
            return result;
        }

        public void SetPixels32(Color32[] colors) => SetPixels32(colors, 0);

        public void SetPixels32(Color32[] colors, int miplevel)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            for (int i = 0; i < pixels.Length && i < colors.Length; i++)
                pixels[i] = new Color(colors[i].r / 255f, colors[i].g / 255f, colors[i].b / 255f, colors[i].a / 255f);
        }

        public void Apply() { }
        /// <summary>
        /// Marking the texture non-readable only changes isReadable here, and GetPixel and
        /// GetPixels keep working, whereas Unity throws when a non-readable texture is read.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) readable = false; }
        public bool Reinitialize(int width, int height) { Allocate(width, height); return true; }
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap) { this.format = format; Allocate(width, height); return true; }
        public bool Resize(int width, int height) => Reinitialize(width, height);
        /// <summary>
        /// Leaves format and pixels unchanged, whereas Unity converts the texture to a compressed
        /// format.
        /// </summary>
        public void Compress(bool highQuality) { }

        /// <summary>Copies a rectangle of the active render texture into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            Texture from = RenderTexture.active;
            // With no active render texture nothing is copied, whereas Unity then reads from the
            // screen.
            if (from == null) return;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    int x = sx + i, y = sy + j;
                    if (x < 0 || y < 0 || x >= from.width || y >= from.height) continue;
                    SetPixel(destX + i, destY + j, from.pixels[y * from.width + x]);
                }
        }

        internal static Color32 ToColor32(Color c) => new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));
        internal static byte Byte(float v) => (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);
    }

    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> pool = new List<RenderTexture>();
        static RenderTexture current;

        static RenderTexture() { Engine.Resetting += () => { current = null; lock (pool) pool.Clear(); }; }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.depth = depth;
            this.format = format;
            isDataSRGB = readWrite != RenderTextureReadWrite.Linear;
            Allocate(width, height);
        }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public int antiAliasing { get; set; } = 1;

        public static RenderTexture active { get => current != null ? current : null; set => current = value; }

        public bool Create() => true;
        public void Release() { }
        public bool IsCreated() => true;
        public void DiscardContents() { }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default,
            RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default, int antiAliasing = 1)
        {
            lock (pool)
            {
                pool.RemoveAll(t => t == null);
                // A pooled texture is reused when width, height and format match, while depth,
                // read/write mode and antialiasing are not compared, unlike Unity.
                foreach (RenderTexture t in pool)
                    if (t.width == width && t.height == height && t.format == format)
                    {
                        pool.Remove(t);
                        return t;
                    }
            }
            return new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer" };
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null) return;
            if (current == temp) current = null;
            lock (pool) if (!pool.Contains(temp)) pool.Add(temp);
        }
    }

    public static class Graphics
    {
        /// <summary>Copies source into dest, resampled bilinearly when the sizes differ.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            RenderTexture target = dest;
            if (source == null || target == null) return;
            for (int y = 0; y < target.height; y++)
                for (int x = 0; x < target.width; x++)
                    target.pixels[y * target.width + x] = source.width == target.width && source.height == target.height
                        ? source.pixels[y * source.width + x]
                        : source.Sample((x + 0.5f) / target.width, (y + 0.5f) / target.height);
        }

        /// <summary>
        /// The material and pass are ignored and a plain copy is made, whereas Unity draws the
        /// source through the material's shader.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest);
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) => Blit(source, dest);
        /// <summary>
        /// Scale and offset are ignored, whereas Unity applies them to the source coordinates.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) => Blit(source, dest);

        public static void CopyTexture(Texture src, Texture dst)
        {
            if (src == null || dst == null) return;
            Array.Copy(src.pixels, dst.pixels, Math.Min(src.pixels.Length, dst.pixels.Length));
        }
    }

    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public sealed class Sprite : Object
    {
        Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 textureRectOffset => Vector2.zero;
        /// <summary>Pivot in pixels from the rect's lower-left corner.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        public bool packed => false;

        public Bounds bounds
        {
            get
            {
                Vector2 size = new Vector2(rect.width, rect.height) / pixelsPerUnit;
                Vector2 centre = (new Vector2(rect.width, rect.height) * 0.5f - pivot) / pixelsPerUnit;
                return new Bounds(new Vector3(centre.x, centre.y, 0f), new Vector3(size.x, size.y, 0.2f));
            }
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
            => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude)
            => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
            => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);

        /// <param name="pivot">Pivot relative to the rect, (0.5, 0.5) = centre.</param>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit > 0f ? pixelsPerUnit : 100f,
                border = border,
                name = texture.name
            };
        }
    }

    /// <summary>PNG encoding of textures (RGBA, 8 bits, rows top first).</summary>
    public static class ImageConversion
    {
        static readonly uint[] crcTable = BuildCrcTable();

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            int w = tex.width, h = tex.height;
            var raw = new byte[(w * 4 + 1) * h];
            int k = 0;
            for (int y = h - 1; y >= 0; y--)
            {
                raw[k++] = 0;
                for (int x = 0; x < w; x++)
                {
                    Color c = tex.pixels[y * w + x];
                    raw[k++] = Texture2D.Byte(c.r); raw[k++] = Texture2D.Byte(c.g);
                    raw[k++] = Texture2D.Byte(c.b); raw[k++] = Texture2D.Byte(c.a);
                }
            }
            byte[] compressed;
            using (var buffer = new MemoryStream())
            {
                using (var z = new ZLibStream(buffer, CompressionLevel.Optimal, true)) z.Write(raw, 0, raw.Length);
                compressed = buffer.ToArray();
            }
            using (var png = new MemoryStream())
            {
                png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
                var header = new byte[13];
                BigEndian(header, 0, (uint)w); BigEndian(header, 4, (uint)h);
                header[8] = 8; header[9] = 6; header[10] = 0; header[11] = 0; header[12] = 0;
                Chunk(png, "IHDR", header);
                Chunk(png, "IDAT", compressed);
                Chunk(png, "IEND", new byte[0]);
                return png.ToArray();
            }
        }

        /// <summary>Reads an 8-bit RGB/RGBA/grey PNG (no interlace) into the texture.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            try
            {
                // Only PNG data are read and markNonReadable is ignored, whereas Unity also loads
                // JPG and can mark the texture non-readable.
                Decode(tex, data);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        static void Decode(Texture2D tex, byte[] data)
        {
            int pos = 8, w = 0, h = 0, type = 0;
            var idat = new MemoryStream();
            while (pos + 8 <= data.Length)
            {
                int length = (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
                string kind = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                if (kind == "IHDR")
                {
                    w = (data[pos + 8] << 24) | (data[pos + 9] << 16) | (data[pos + 10] << 8) | data[pos + 11];
                    h = (data[pos + 12] << 24) | (data[pos + 13] << 16) | (data[pos + 14] << 8) | data[pos + 15];
                    if (data[pos + 16] != 8) throw new NotSupportedException("bit depth");
                    type = data[pos + 17];
                }
                else if (kind == "IDAT") idat.Write(data, pos + 8, length);
                pos += 12 + length;
            }
            int channels = type == 6 ? 4 : type == 2 ? 3 : type == 4 ? 2 : 1;
            idat.Position = 0;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
            byte[] bytes = raw.ToArray();
            int stride = w * channels;
            var previous = new byte[stride];
            tex.Reinitialize(w, h);
            for (int row = 0; row < h; row++)
            {
                int start = row * (stride + 1);
                byte filter = bytes[start];
                var line = new byte[stride];
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= channels ? line[i - channels] : 0, b = previous[i], c = i >= channels ? previous[i - channels] : 0;
                    int x = bytes[start + 1 + i];
                    line[i] = (byte)(filter switch
                    {
                        1 => x + a,
                        2 => x + b,
                        3 => x + (a + b) / 2,
                        4 => x + Paeth(a, b, c),
                        _ => x
                    });
                }
                for (int i = 0; i < w; i++)
                {
                    int p = i * channels;
                    float r = line[p] / 255f, g = channels >= 3 ? line[p + 1] / 255f : r, bl = channels >= 3 ? line[p + 2] / 255f : r;
                    float al = channels == 4 ? line[p + 3] / 255f : channels == 2 ? line[p + 1] / 255f : 1f;
                    tex.SetPixel(i, h - 1 - row, new Color(r, g, bl, al));
                }
                previous = line;
            }
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        static void Chunk(Stream output, string type, byte[] data)
        {
            var length = new byte[4];
            BigEndian(length, 0, (uint)data.Length);
            output.Write(length, 0, 4);
            byte[] kind = System.Text.Encoding.ASCII.GetBytes(type);
            output.Write(kind, 0, 4);
            output.Write(data, 0, data.Length);
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in kind) crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            foreach (byte b in data) crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            var tail = new byte[4];
            BigEndian(tail, 0, crc ^ 0xFFFFFFFFu);
            output.Write(tail, 0, 4);
        }

        static void BigEndian(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24); buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8); buffer[offset + 3] = (byte)value;
        }

        static uint[] BuildCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }
    }
}
