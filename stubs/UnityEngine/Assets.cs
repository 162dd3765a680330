// Stand-in for Unity's texture and asset types (not Unity): only the members the game calls. Textures hold real
// pixels (rows bottom-up, as in Unity); PNG/JPG go through StbImageSharp/StbImageWriteSharp. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Keeps textures as plain byte or colour arrays in memory, with rows stored bottom-up and
    /// texel index x + y * width, and converts them to and from PNG and JPG through StbImageSharp
    /// and StbImageWriteSharp. Resources.Load maps a path under GraphicsHost.ResourcesFolder to a
    /// file by its extension and builds a Texture2D, TextAsset, Material, Shader, Font or
    /// mesh-carrying GameObject from it. Each result is cached per type and lower-cased path until
    /// ResetStatics or an unload. Render textures and screen captures hold no rendered image, only
    /// one uniform colour or a copied pixel array, and screen reads use GraphicsHost.ScreenColor.
    /// Mip counts are reported, but only level 0 holds pixels.
    /// </summary>
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum CubemapFace { Unknown = -1, PositiveX = 0, NegativeX = 1, PositiveY = 2, NegativeY = 3, PositiveZ = 4, NegativeZ = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, ARGBHalf = 2 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    public class Texture : Object
    {
        internal int w, h;
        internal bool linear;
        internal int mips = 1;

        public int width => w;
        public int height => h;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
        public int mipmapCount => mips;
        public virtual bool isReadable => true;
        public bool isDataSRGB => !linear;
        public virtual GraphicsFormat graphicsFormat => linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB;

        internal static int MipCount(int w, int h)
        {
            int n = 1, s = Math.Max(w, h);
            while (s > 1) { s >>= 1; n++; }
            return n;
        }

        // The colour of texel (x, y) (clamped), as the stand-in's drawing/copying reads it.
        internal virtual Color32 Texel(int x, int y) { return new Color32(0, 0, 0, 255); }
    }

    public class Texture2D : Texture
    {
        internal TextureFormat fmt;
        internal byte[] raw;
        internal bool readable = true;
        static Texture2D white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D dimensions must be positive: " + width + "x" + height);
            this.linear = linear;
            Allocate(width, height, textureFormat, mipChain);
        }

        internal void Allocate(int width, int height, TextureFormat format, bool mipChain)
        {
            w = width; h = height; fmt = format;
            mips = mipChain ? MipCount(width, height) : 1;
            raw = new byte[width * height * Bpp(format)];
        }

        internal static int Bpp(TextureFormat f) { return f == TextureFormat.RGBA32 ? 4 : f == TextureFormat.RGB24 ? 3 : 1; }

        public TextureFormat format => fmt;
        public override bool isReadable => readable;

        public override GraphicsFormat graphicsFormat
        {
            get
            {
                switch (fmt)
                {
                    case TextureFormat.RGB24: return linear ? GraphicsFormat.R8G8B8_UNorm : GraphicsFormat.R8G8B8_SRGB;
                    case TextureFormat.Alpha8: return GraphicsFormat.A8_UNorm;
                    default: return linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB;
                }
            }
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    for (int i = 0; i < white.raw.Length; i++) white.raw[i] = 255;
                }
                return white;
            }
        }

        internal static void ResetStatics() { white = null; }

        // --- raw texel access (index = x + y * width, y from the bottom) ---
        internal Color32 Get32(int i)
        {
            switch (fmt)
            {
                case TextureFormat.RGBA32: { int p = i * 4; return new Color32(raw[p], raw[p + 1], raw[p + 2], raw[p + 3]); }
                case TextureFormat.RGB24: { int p = i * 3; return new Color32(raw[p], raw[p + 1], raw[p + 2], 255); }
                default: return new Color32(255, 255, 255, raw[i]);
            }
        }

        internal void Set32(int i, Color32 c)
        {
            switch (fmt)
            {
                case TextureFormat.RGBA32: { int p = i * 4; raw[p] = c.r; raw[p + 1] = c.g; raw[p + 2] = c.b; raw[p + 3] = c.a; break; }
                case TextureFormat.RGB24: { int p = i * 3; raw[p] = c.r; raw[p + 1] = c.g; raw[p + 2] = c.b; break; }
                default: raw[i] = c.a; break;
            }
        }

        internal void Fill(Color32 c) { int n = w * h; for (int i = 0; i < n; i++) Set32(i, c); }

        // Decoded images are RGBA rows from the top; texture rows run from the bottom.
        internal void CopyTopDownRgba(byte[] rgba)
        {
            for (int y = 0; y < h; y++)
            {
                int src = (h - 1 - y) * w * 4;
                for (int x = 0; x < w; x++)
                {
                    int s = src + x * 4;
                    Set32(x + y * w, new Color32(rgba[s], rgba[s + 1], rgba[s + 2], rgba[s + 3]));
                }
            }
        }

        internal override Color32 Texel(int x, int y)
        {
            x = Math.Clamp(x, 0, w - 1); y = Math.Clamp(y, 0, h - 1);
            return Get32(x + y * w);
        }

        static int Wrap(int v, int n, TextureWrapMode mode)
        {
            switch (mode)
            {
                case TextureWrapMode.Clamp: return Math.Clamp(v, 0, n - 1);
                case TextureWrapMode.Mirror:
                    {
                        int period = 2 * n; int m = ((v % period) + period) % period;
                        return m < n ? m : period - 1 - m;
                    }
                case TextureWrapMode.MirrorOnce: { int a = v < 0 ? -v - 1 : v; return Math.Clamp(a, 0, n - 1); }
                default: return ((v % n) + n) % n;
            }
        }

        /// <summary>
        /// Every read and write here ignores isReadable. Unity throws once Apply(…, true) or
        /// LoadImage with markNonReadable has made the texture unreadable.
        /// </summary>
        public Color GetPixel(int x, int y)
        {
            return Get32(Wrap(x, w, wrapMode) + Wrap(y, h, wrapMode) * w);
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= w || y >= h) return;
            Set32(x + y * w, color);
        }

        public Color32[] GetPixels32()
        {
            int n = w * h; var result = new Color32[n];
            for (int i = 0; i < n; i++) result[i] = Get32(i);
            return result;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            int n = w * h;
            if (colors.Length < n) throw new ArgumentException("SetPixels: array size " + colors.Length + " is smaller than the texture's " + n + " pixels.");
            for (int i = 0; i < n; i++) Set32(i, colors[i]);
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            int n = w * h;
            if (colors.Length < n) throw new ArgumentException("SetPixels32: array size " + colors.Length + " is smaller than the texture's " + n + " pixels.");
            for (int i = 0; i < n; i++) Set32(i, colors[i]);
        }

        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length < blockWidth * blockHeight) throw new ArgumentException("SetPixels32: array too small for the block.");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                {
                    int tx = x + i, ty = y + j;
                    if (tx < 0 || ty < 0 || tx >= w || ty >= h) continue;
                    Set32(tx + ty * w, colors[i + j * blockWidth]);
                }
        }

        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            // Unity writes the data into the named mip level. This stub drops it without an error.
            if (mipLevel != 0) return; // only the top level is kept
            var bytes = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data, sourceDataStartIndex, data.Length - sourceDataStartIndex));
            if (bytes.Length < raw.Length) throw new ArgumentException("SetPixelData: not enough data provided (" + bytes.Length + " of " + raw.Length + " bytes).");
            bytes.Slice(0, raw.Length).CopyTo(raw);
        }

        public byte[] GetRawTextureData() { return (byte[])raw.Clone(); }

        public Unity.Collections.NativeArray<T> GetRawTextureData<T>() where T : struct
        {
            if (typeof(T) == typeof(byte)) return new Unity.Collections.NativeArray<T>((T[])(object)raw);
            // For any element type other than byte, the stub returns a copy, so writes through it
            // never reach the texture. Unity's array points straight at the texture's data.
            return new Unity.Collections.NativeArray<T>(MemoryMarshal.Cast<byte, T>(raw).ToArray());
        }

        public void LoadRawTextureData(byte[] data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (data.Length < raw.Length) throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            Buffer.BlockCopy(data, 0, raw, 0, raw.Length);
        }

        public void Apply() { Apply(true, false); }
        public void Apply(bool updateMipmaps) { Apply(updateMipmaps, false); }
        /// <summary>
        /// Only the readable flag changes. Nothing is uploaded and no mip levels are rebuilt,
        /// whereas Unity copies the pixels to the GPU and, with updateMipmaps, recomputes the mips.
        /// Unity also frees the CPU copy when makeNoLongerReadable is set, but raw stays here.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) readable = false;
        }

        // Reads from RenderTexture.active, or from the screen (a frame cleared to the deepest solid-colour camera).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture rt = RenderTexture.active;
            int sw, sh;
            Color32 screenColor = default;
            if (rt != null) { sw = rt.width; sh = rt.height; }
            else { sw = Screen.width; sh = Screen.height; screenColor = GraphicsHost.ScreenColor(); }
            int x0 = (int)Math.Round(source.x), y0 = (int)Math.Round(source.y);
            int rw = (int)Math.Round(source.width), rh = (int)Math.Round(source.height);
            for (int j = 0; j < rh; j++)
            {
                int sy = y0 + j, ty = destY + j;
                if (sy < 0 || sy >= sh || ty < 0 || ty >= h) continue;
                for (int i = 0; i < rw; i++)
                {
                    int sx = x0 + i, tx = destX + i;
                    if (sx < 0 || sx >= sw || tx < 0 || tx >= w) continue;
                    Set32(tx + ty * w, rt != null ? rt.Texel(sx, sy) : screenColor);
                }
            }
        }
    }

    public class Cubemap : Texture
    {
        readonly TextureFormat fmt;
        readonly Color32[][] faces = new Color32[6][];

        public Cubemap(int width, TextureFormat textureFormat, bool mipChain)
        {
            w = h = width; fmt = textureFormat;
            mips = mipChain ? MipCount(width, width) : 1;
            for (int f = 0; f < 6; f++) faces[f] = new Color32[width * width];
        }

        public void SetPixels(Color[] colors, CubemapFace face, int miplevel = 0)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            // Unity writes the given mip level. Here a miplevel above 0 is ignored without an
            // error, as is an out-of-range face.
            if (face < CubemapFace.PositiveX || face > CubemapFace.NegativeZ || miplevel != 0) return;
            var dst = faces[(int)face];
            if (colors.Length < dst.Length) throw new ArgumentException("Cubemap.SetPixels: array too small.");
            for (int i = 0; i < dst.Length; i++) dst[i] = colors[i];
        }

        /// <summary>
        /// Unity uploads the faces to the GPU. This does nothing.
        /// </summary>
        public void Apply() { }

        internal override Color32 Texel(int x, int y) { return faces[0][Math.Clamp(x, 0, w - 1) + Math.Clamp(y, 0, h - 1) * w]; }
    }

    // Holds a pixel buffer: either one uniform colour (after a clear) or a full copy of pixels.
    public class RenderTexture : Texture
    {
        static RenderTexture activeRT;
        static int activeFrame;
        static readonly List<RenderTexture> temporaryPool = new List<RenderTexture>();
        internal Color32 uniform = new Color32(0, 0, 0, 0);
        internal Color32[] pixels; // null while uniform
        readonly RenderTextureFormat fmt;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
            : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("RenderTexture dimensions must be positive: " + width + "x" + height);
            w = width; h = height; fmt = format;
            linear = readWrite == RenderTextureReadWrite.Linear || format == RenderTextureFormat.ARGBHalf;
        }

        // Each frame's rendering leaves the screen as the active target, so a target set in an earlier frame is gone.
        public static RenderTexture active
        {
            get { return activeFrame == Time.frameCount ? activeRT : null; }
            set { activeRT = value; activeFrame = Time.frameCount; }
        }
        public int antiAliasing { get; set; } = 1;
        public bool autoGenerateMips { get; set; } = true;
        public bool useMipMap { get; set; }
        public override bool isReadable => false;
        public override GraphicsFormat graphicsFormat =>
            fmt == RenderTextureFormat.ARGBHalf ? GraphicsFormat.R16G16B16A16_SFloat : linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB;

        /// <summary>
        /// No GPU resource exists here, so the call always succeeds. Unity can return false when
        /// creation fails.
        /// </summary>
        public bool Create() { return true; }
        public void Release() { pixels = null; uniform = new Color32(0, 0, 0, 0); }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            for (int i = 0; i < temporaryPool.Count; i++)
            {
                var t = temporaryPool[i];
                if (t == null) { temporaryPool.RemoveAt(i--); continue; }
                // A pooled texture is reused when width, height and format match, whatever
                // depthBuffer was asked for. Unity's pool also tells textures apart by depth
                // buffer.
                if (t.w == width && t.h == height && t.fmt == format) { temporaryPool.RemoveAt(i); return t; }
            }
            var rt = new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer " + width + "x" + height };
            rt.Create();
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null) return;
            if (ReferenceEquals(activeRT, temp)) activeRT = null;
            if (!temporaryPool.Contains(temp)) temporaryPool.Add(temp);
        }

        internal static void ResetStatics() { activeRT = null; temporaryPool.Clear(); }

        internal void Clear(Color32 c) { uniform = c; pixels = null; }

        internal override Color32 Texel(int x, int y)
        {
            if (pixels == null) return uniform;
            return pixels[Math.Clamp(x, 0, w - 1) + Math.Clamp(y, 0, h - 1) * w];
        }

        // Copies a texture into this one (nearest sample when sizes differ).
        internal void CopyFrom(Texture source)
        {
            if (source is RenderTexture rs && rs.pixels == null) { Clear(rs.uniform); return; }
            var dst = new Color32[w * h];
            int sw = Math.Max(1, source.width), sh = Math.Max(1, source.height);
            for (int y = 0; y < h; y++)
            {
                int sy = (int)((y + 0.5) * sh / h);
                for (int x = 0; x < w; x++) dst[x + y * w] = source.Texel((int)((x + 0.5) * sw / w), sy);
            }
            pixels = dst;
        }
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            return Encode(tex.raw, tex.format, tex.width, tex.height, false, 0);
        }

        public static byte[] EncodeToJPG(this Texture2D tex, int quality = 75)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            return Encode(tex.raw, tex.format, tex.width, tex.height, true, Math.Clamp(quality, 1, 100));
        }

        public static byte[] EncodeArrayToPNG(byte[] array, GraphicsFormat format, uint width, uint height, uint rowBytes = 0)
        {
            if (array == null) throw new ArgumentNullException(nameof(array));
            TextureFormat tf;
            switch (format)
            {
                case GraphicsFormat.R8G8B8A8_SRGB: case GraphicsFormat.R8G8B8A8_UNorm: tf = TextureFormat.RGBA32; break;
                case GraphicsFormat.R8G8B8_SRGB: case GraphicsFormat.R8G8B8_UNorm: tf = TextureFormat.RGB24; break;
                case GraphicsFormat.A8_UNorm: tf = TextureFormat.Alpha8; break;
                default: throw new ArgumentException("EncodeArrayToPNG: unsupported format " + format);
            }
            int w = (int)width, h = (int)height, bpp = Texture2D.Bpp(tf);
            byte[] data = array;
            if (rowBytes != 0 && rowBytes != (uint)(w * bpp))
            {
                data = new byte[w * h * bpp];
                for (int y = 0; y < h; y++) Buffer.BlockCopy(array, (int)(y * rowBytes), data, y * w * bpp, w * bpp);
            }
            if (data.Length < w * h * bpp) throw new ArgumentException("EncodeArrayToPNG: array too small for " + w + "x" + h + " " + format);
            return Encode(data, tf, w, h, false, 0);
        }

        // Bottom-up rows in the texture's format to a top-down PNG/JPG.
        static byte[] Encode(byte[] raw, TextureFormat format, int w, int h, bool jpg, int quality)
        {
            int srcBpp = Texture2D.Bpp(format);
            int outBpp = format == TextureFormat.RGB24 || jpg ? 3 : 4;
            var img = new byte[w * h * outBpp];
            for (int y = 0; y < h; y++)
            {
                int srcRow = (h - 1 - y) * w * srcBpp, dstRow = y * w * outBpp;
                if (srcBpp == outBpp) { Buffer.BlockCopy(raw, srcRow, img, dstRow, w * srcBpp); continue; }
                for (int x = 0; x < w; x++)
                {
                    int s = srcRow + x * srcBpp, d = dstRow + x * outBpp;
                    byte r, g, b, a;
                    if (srcBpp == 1) { r = g = b = 255; a = raw[s]; }
                    else { r = raw[s]; g = raw[s + 1]; b = raw[s + 2]; a = srcBpp == 4 ? raw[s + 3] : (byte)255; }
                    img[d] = r; img[d + 1] = g; img[d + 2] = b;
                    if (outBpp == 4) img[d + 3] = a;
                }
            }
            var comps = outBpp == 4 ? StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha : StbImageWriteSharp.ColorComponents.RedGreenBlue;
            using (var ms = new MemoryStream())
            {
                var writer = new StbImageWriteSharp.ImageWriter();
                if (jpg) writer.WriteJpg(img, w, h, comps, ms, quality);
                else writer.WritePng(img, w, h, comps, ms);
                return ms.ToArray();
            }
        }

        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null || img.Width <= 0 || img.Height <= 0) return false;
            bool isJpg = data.Length > 2 && data[0] == 0xFF && data[1] == 0xD8;
            TextureFormat target = isJpg ? TextureFormat.RGB24 : TextureFormat.RGBA32;
            if (!isJpg && tex.format == TextureFormat.RGB24 && img.SourceComp != StbImageSharp.ColorComponents.RedGreenBlueAlpha
                && img.SourceComp != StbImageSharp.ColorComponents.GreyAlpha) target = TextureFormat.RGB24;
            tex.Allocate(img.Width, img.Height, target, tex.mipmapCount > 1);
            tex.CopyTopDownRgba(img.Data);
            tex.readable = !markNonReadable;
            return true;
        }

        internal static Texture2D Decode(byte[] data, string name)
        {
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = name };
            if (!t.LoadImage(data)) return null;
            return t;
        }
    }

    public static class ScreenCapture
    {
        /// <summary>
        /// The PNG is written at once and is one flat colour from GraphicsHost.ScreenColor. Unity
        /// captures the rendered frame at the end of the current frame.
        /// </summary>
        public static void CaptureScreenshot(string filename)
        {
            var shot = CaptureScreenshotAsTexture();
            try
            {
                string dir = Path.GetDirectoryName(Path.GetFullPath(filename));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllBytes(filename, shot.EncodeToPNG());
            }
            finally { Object.DestroyImmediate(shot); }
        }

        public static Texture2D CaptureScreenshotAsTexture()
        {
            var t = new Texture2D(Math.Max(1, Screen.width), Math.Max(1, Screen.height), TextureFormat.RGBA32, false);
            t.Fill(GraphicsHost.ScreenColor());
            return t;
        }

        public static void CaptureScreenshotIntoRenderTexture(RenderTexture renderTexture)
        {
            if (renderTexture == null) throw new ArgumentNullException(nameof(renderTexture));
            renderTexture.Clear(GraphicsHost.ScreenColor());
        }
    }

    public class TextAsset : Object
    {
        readonly byte[] data;
        string decoded;

        internal TextAsset(byte[] data, string name) { this.data = data ?? new byte[0]; this.name = name; }

        public byte[] bytes => (byte[])data.Clone();

        public string text
        {
            get
            {
                if (decoded == null)
                {
                    using (var reader = new StreamReader(new MemoryStream(data), Encoding.UTF8, true)) decoded = reader.ReadToEnd();
                }
                return decoded;
            }
        }
    }

    public class Font : Object
    {
        internal Font(string name) { this.name = name; }

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            return new Font(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "Font");
        }
        /// <summary>
        /// Always empty here. Unity returns the fonts installed on the operating system.
        /// </summary>
        public static string[] GetOSInstalledFontNames() { return new string[0]; }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();

        static readonly string[] TextExtensions = { ".txt", ".json", ".bytes", ".csv", ".xml", ".html", ".htm", ".yaml", ".fnt", ".md" };
        static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".tga", ".bmp" };

        public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }
        public static Object Load(string path) { return Load(path, typeof(Object)); }

        static Object Load(string path, Type systemTypeInstance)
        {
            if (path == null) return null;
            string root = GraphicsHost.ResourcesFolder();
            if (root == null) return null;
            path = path.Replace('\\', '/').Trim('/');
            string key = systemTypeInstance.FullName + "|" + path.ToLowerInvariant();
            if (cache.TryGetValue(key, out var hit) && hit != null) return hit;
            foreach (string file in Candidates(root, path))
            {
                Type produced = TypeFor(Path.GetExtension(file).ToLowerInvariant());
                if (produced == null || !systemTypeInstance.IsAssignableFrom(produced)) continue;
                Object loaded = LoadFile(file, produced);
                if (loaded == null) continue;
                cache[key] = loaded;
                return loaded;
            }
            return null;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var seen = new HashSet<T>();
            var list = new List<T>();
            foreach (var o in Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.InstanceID)) if (o != null && seen.Add(o)) list.Add(o);
            foreach (var o in cache.Values) if (o is T t && o != null && seen.Add(t)) list.Add(t);
            return list.ToArray();
        }

        public static void UnloadAsset(Object assetToUnload)
        {
            if (assetToUnload == null) return;
            if (assetToUnload is GameObject || assetToUnload is Component)
                throw new ArgumentException("UnloadAsset may only be used on individual assets and can not be used on GameObject's / Components / AssetBundles or GameManagers");
            var stale = new List<string>();
            foreach (var kv in cache) if (ReferenceEquals(kv.Value, assetToUnload)) stale.Add(kv.Key);
            foreach (var k in stale) cache.Remove(k);
        }

        /// <summary>
        /// Only cache entries whose object was destroyed are dropped, and the operation is already
        /// complete. Unity unloads every asset that nothing references, over later frames.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets()
        {
            var stale = new List<string>();
            foreach (var kv in cache) if (kv.Value == null) stale.Add(kv.Key);
            foreach (var k in stale) cache.Remove(k);
            return new AsyncOperation();
        }

        internal static void ResetStatics() { cache.Clear(); }

        static Type TypeFor(string ext)
        {
            if (Array.IndexOf(ImageExtensions, ext) >= 0) return typeof(Texture2D);
            if (Array.IndexOf(TextExtensions, ext) >= 0) return typeof(TextAsset);
            switch (ext)
            {
                case ".obj": return typeof(GameObject);
                case ".mat": return typeof(Material);
                case ".shader": return typeof(Shader);
                case ".ttf": case ".otf": return typeof(Font);
                default: return null;
            }
        }

        static IEnumerable<string> Candidates(string root, string path)
        {
            string dirPart = Path.GetDirectoryName(path) ?? "";
            string stem = Path.GetFileName(path);
            string dir = ResolveDir(root, dirPart);
            if (dir == null) yield break;
            string[] files;
            try { files = Directory.GetFiles(dir); } catch (Exception) { yield break; }
            Array.Sort(files, StringComparer.Ordinal);
            foreach (var f in files)
                if (string.Equals(Path.GetFileNameWithoutExtension(f), stem, StringComparison.Ordinal)) yield return f;
            foreach (var f in files)
            {
                string s = Path.GetFileNameWithoutExtension(f);
                if (!string.Equals(s, stem, StringComparison.Ordinal) && string.Equals(s, stem, StringComparison.OrdinalIgnoreCase)) yield return f;
            }
        }

        static string ResolveDir(string root, string rel)
        {
            if (rel.Length == 0) return root;
            string exact = Path.Combine(root, rel);
            if (Directory.Exists(exact)) return exact;
            string cur = root;
            foreach (string part in rel.Split('/', '\\'))
            {
                if (part.Length == 0) continue;
                string next = null;
                try
                {
                    foreach (var d in Directory.GetDirectories(cur))
                        if (string.Equals(Path.GetFileName(d), part, StringComparison.OrdinalIgnoreCase)) { next = d; break; }
                }
                catch (Exception) { return null; }
                if (next == null) return null;
                cur = next;
            }
            return cur;
        }

        static Object LoadFile(string file, Type type)
        {
            string stem = Path.GetFileNameWithoutExtension(file);
            if (type == typeof(Texture2D))
            {
                var t = ImageConversion.Decode(File.ReadAllBytes(file), stem);
                if (t != null) { t.filterMode = FilterMode.Bilinear; }
                return t;
            }
            if (type == typeof(TextAsset)) return new TextAsset(File.ReadAllBytes(file), stem);
            if (type == typeof(Material))
                return new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = stem };
            if (type == typeof(Shader))
            {
                string shaderName = Shader.DeclaredName(File.ReadAllText(file));
                return shaderName == null ? null : Shader.Find(shaderName);
            }
            // The font file is never read, only its name is kept. Unity loads the font data from
            // the asset.
            if (type == typeof(Font)) return new Font(stem);
            if (type == typeof(GameObject))
            {
                var mesh = ObjLoader.Load(File.ReadAllText(file), stem);
                if (mesh == null) return null;
                // A prefab lives outside every scene (Unity's asset "scene"): it takes no part in the loop and is only copied.
                var go = new GameObject(stem, UnityEngine.SceneManagement.Scene.AssetHandle);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Default-Material" };
                return go;
            }
            return null;
        }
    }

    // Completes at once (a coroutine yielding it resumes next frame).
    public class AsyncOperation : YieldInstruction { }

    // Wavefront OBJ: v, vt, vn, f (polygons fanned into triangles), into one Mesh.
    internal static class ObjLoader
    {
        internal static Mesh Load(string text, string name)
        {
            var pos = new List<Vector3>(); var uvs = new List<Vector2>(); var nrm = new List<Vector3>();
            var outV = new List<Vector3>(); var outUV = new List<Vector2>(); var outN = new List<Vector3>();
            var tris = new List<int>();
            var map = new Dictionary<(int, int, int), int>();
            bool anyUV = false, anyN = false;
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            foreach (string rawLine in text.Split('\n'))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                string[] p = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                float F(int i) => i < p.Length ? float.Parse(p[i], inv) : 0f;
                switch (p[0])
                {
                    case "v": pos.Add(new Vector3(-F(1), F(2), F(3))); break; // Unity flips X on import
                    case "vt": uvs.Add(new Vector2(F(1), F(2))); break;
                    case "vn": nrm.Add(new Vector3(-F(1), F(2), F(3))); break;
                    case "f":
                        {
                            var face = new List<int>();
                            for (int i = 1; i < p.Length; i++)
                            {
                                string[] idx = p[i].Split('/');
                                int vi = Index(idx[0], pos.Count);
                                int ti = idx.Length > 1 && idx[1].Length > 0 ? Index(idx[1], uvs.Count) : -1;
                                int ni = idx.Length > 2 && idx[2].Length > 0 ? Index(idx[2], nrm.Count) : -1;
                                var k = (vi, ti, ni);
                                if (!map.TryGetValue(k, out int at))
                                {
                                    at = outV.Count; map[k] = at;
                                    outV.Add(vi >= 0 && vi < pos.Count ? pos[vi] : Vector3.zero);
                                    outUV.Add(ti >= 0 && ti < uvs.Count ? uvs[ti] : Vector2.zero);
                                    outN.Add(ni >= 0 && ni < nrm.Count ? nrm[ni] : Vector3.zero);
                                    anyUV |= ti >= 0; anyN |= ni >= 0;
                                }
                                face.Add(at);
                            }
                            // X was mirrored, so the winding is reversed to keep faces outward.
                            for (int i = 1; i + 1 < face.Count; i++) { tris.Add(face[0]); tris.Add(face[i + 1]); tris.Add(face[i]); }
                            break;
                        }
                }
            }
            if (outV.Count == 0) return null;
            var mesh = new Mesh { name = name };
            if (outV.Count > 65535) mesh.indexFormat = Rendering.IndexFormat.UInt32;
            mesh.SetVertices(outV);
            if (anyUV) mesh.SetUVs(0, outUV);
            if (anyN) mesh.SetNormals(outN);
            mesh.SetTriangles(tris, 0);
            if (!anyN) mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        static int Index(string s, int count)
        {
            int i = int.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
            return i < 0 ? count + i : i - 1;
        }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0,
        R8G8B8_SRGB = 3, R8G8B8A8_SRGB = 4,
        R8G8B8_UNorm = 7, R8G8B8A8_UNorm = 8,
        R16G16B16A16_SFloat = 48,
        A8_UNorm = 54,
    }
}

namespace Unity.Collections
{
    // A managed view over an array (the stand-in has no native memory).
    public struct NativeArray<T> where T : struct
    {
        readonly T[] items;

        internal NativeArray(T[] items) { this.items = items; }

        public int Length => items == null ? 0 : items.Length;

        public T this[int index] { get { return items[index]; } set { items[index] = value; } }

        public void CopyTo(T[] array) { Array.Copy(items, array, Length); }
    }
}
