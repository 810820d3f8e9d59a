// Stand-in for UnityEngine.Texture, Texture2D, RenderTexture, Sprite, Graphics and their enums (Unity's own engine
// is not available here): a texture keeps its pixels (level 0, rows from the bottom as in Unity) as 8-bit Color32, as
// Unity keeps every format here; GetPixel, GetPixels32/SetPixels32, raw data and Apply work on them; Graphics.Blit and
// ReadPixels copy pixels through a render texture.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12, BC7 = 25 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Linear = 1, sRGB = 2 }

    public class Texture : Object
    {
        internal int w, h;
        internal Color32[] pixels = new Color32[0];

        public int width => w;
        public int height => h;
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapModeW { get; set; }
        public TextureWrapMode wrapMode
        {
            get => wrapModeU;
            set { wrapModeU = value; wrapModeV = value; wrapModeW = value; }
        }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public bool isDataSRGB { get; internal set; } = true;

        internal Color Pixel(int x, int y) => pixels.Length == 0 ? Color.clear : (Color)pixels[y * w + x];
    }

    public class Texture2D : Texture
    {
        TextureFormat fmt;
        bool mipChain;
        bool readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            name = "";
            fmt = textureFormat;
            this.mipChain = mipChain;
            isDataSRGB = !linear;
            Alloc(width, height);
        }
        Texture2D() { }

        // A new texture's pixels are cleared to zero.
        void Alloc(int width, int height)
        {
            w = width;
            h = height;
            pixels = new Color32[Math.Max(0, width) * Math.Max(0, height)];
        }

        public TextureFormat format => fmt;
        public bool isReadable => readable;
        public int mipmapCount => mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(w, h)), 2)) : 1;

        static Texture2D Solid(string n, Color c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = n };
            for (int i = 0; i < t.pixels.Length; i++) t.pixels[i] = c;
            return t;
        }
        static Texture2D white, gray, normal;
        public static Texture2D whiteTexture => white ?? (white = Solid("UnityWhite", Color.white));
        public static Texture2D grayTexture => gray ?? (gray = Solid("UnityGrey", new Color(0.5f, 0.5f, 0.5f, 0.5f)));
        public static Texture2D normalTexture => normal ?? (normal = Solid("UnityNormalMap", new Color(0.5f, 0.5f, 1f, 0.5f)));

        // ---- pixels ----

        // Pixels are stored as the format holds them: 8-bit, formats without alpha read 1, Alpha8 only alpha.
        bool StoredAsGiven => fmt != TextureFormat.RGB24 && fmt != TextureFormat.DXT1 && fmt != TextureFormat.Alpha8;
        Color32 Store(Color32 c)
        {
            switch (fmt)
            {
                case TextureFormat.RGB24:
                case TextureFormat.DXT1:
                    c.a = 255;
                    return c;
                case TextureFormat.Alpha8:
                    return new Color32(0, 0, 0, c.a);
                default:
                    return c;
            }
        }

        public Color GetPixel(int x, int y)
        {
            // isReadable is not checked here, so a texture made unreadable by Apply still answers,
            // whereas Unity throws for a texture that is not readable.
            if (w == 0 || h == 0) return Color.clear;
            if ((uint)x >= (uint)w) x = Wrap(x, w, wrapModeU);
            if ((uint)y >= (uint)h) y = Wrap(y, h, wrapModeV);
            return pixels[y * w + x];
        }

        static int Wrap(int v, int size, TextureWrapMode mode)
        {
            if (mode == TextureWrapMode.Clamp) return Mathf.Clamp(v, 0, size - 1);
            if (mode == TextureWrapMode.Mirror)
            {
                int p = ((v % (2 * size)) + 2 * size) % (2 * size);
                return p < size ? p : 2 * size - 1 - p;
            }
            if (mode == TextureWrapMode.MirrorOnce) { v = Math.Abs(v); return Math.Min(v, size - 1); }
            return ((v % size) + size) % size;
        }

        // Bilinear sample at normalised coordinates (pixel centres at (i + 0.5) / size), honouring the wrap mode.
        public Color GetPixelBilinear(float u, float v)
        {
            if (w == 0 || h == 0) return Color.clear;
            float x = u * w - 0.5f, y = v * h - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            var a = Color.LerpUnclamped(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx);
            var b = Color.LerpUnclamped(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx);
            return Color.LerpUnclamped(a, b, fy);
        }

        /// <summary>
        /// Works even when isReadable is false, whereas Unity throws for a texture that is not
        /// readable.
        /// </summary>
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        public void SetPixels32(Color32[] colors) => SetPixels32(colors, 0);
        public void SetPixels32(Color32[] colors, int miplevel)
        {
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data available in the source array.");
            // Any level other than 0 is ignored without an error, whereas Unity writes that mip
            // level.
            if (miplevel != 0) return;
            if (StoredAsGiven) Array.Copy(colors, pixels, pixels.Length);
            else for (int i = 0; i < pixels.Length; i++) pixels[i] = Store(colors[i]);
        }

        int BytesPerPixel => fmt == TextureFormat.RGB24 ? 3 : fmt == TextureFormat.Alpha8 ? 1 : 4;

        // Level 0 as the format lays it out (compressed formats are kept as RGBA32 here).
        public byte[] GetRawTextureData()
        {
            int bpp = BytesPerPixel;
            if (bpp == 4 && fmt != TextureFormat.ARGB32) return System.Runtime.InteropServices.MemoryMarshal.AsBytes(pixels.AsSpan()).ToArray();
            var data = new byte[pixels.Length * bpp];
            for (int i = 0; i < pixels.Length; i++)
            {
                var c = pixels[i];
                int o = i * bpp;
                if (bpp == 1) data[o] = c.a;
                else if (bpp == 3) { data[o] = c.r; data[o + 1] = c.g; data[o + 2] = c.b; }
                else if (fmt == TextureFormat.ARGB32) { data[o] = c.a; data[o + 1] = c.r; data[o + 2] = c.g; data[o + 3] = c.b; }
                else { data[o] = c.r; data[o + 1] = c.g; data[o + 2] = c.b; data[o + 3] = c.a; }
            }
            return data;
        }

        public void SetPixelData(byte[] data, int mipLevel, int sourceDataStartIndex = 0)
        {
            // A mipLevel other than 0 writes nothing here, whereas Unity fills that mip level.
            if (mipLevel != 0) return;
            int bpp = BytesPerPixel;
            if (data == null || data.Length - sourceDataStartIndex < pixels.Length * bpp) throw new ArgumentException("Texture2D.SetPixelData: not enough data provided (will result in overread).");
            for (int i = 0; i < pixels.Length; i++)
            {
                int o = sourceDataStartIndex + i * bpp;
                Color32 c;
                if (bpp == 1) c = new Color32(0, 0, 0, data[o]);
                else if (bpp == 3) c = new Color32(data[o], data[o + 1], data[o + 2], 255);
                else if (fmt == TextureFormat.ARGB32) c = new Color32(data[o + 1], data[o + 2], data[o + 3], data[o]);
                else c = new Color32(data[o], data[o + 1], data[o + 2], data[o + 3]);
                pixels[i] = c;
            }
        }

        // Uploading is the GPU's part; the pixels stay as set. makeNoLongerReadable is remembered in isReadable.
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// updateMipmaps has no effect, since no mip levels are kept; Unity recomputes them from
        /// level 0.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) readable = false;
        }

        // Block compression to DXT1 (no alpha) or DXT5 (alpha); the pixels are kept as they were.
        public void Compress(bool highQuality)
        {
            if (fmt == TextureFormat.DXT1 || fmt == TextureFormat.DXT5 || fmt == TextureFormat.BC7) return;
            if (w % 4 != 0 || h % 4 != 0) return;
            fmt = fmt == TextureFormat.RGB24 ? TextureFormat.DXT1 : TextureFormat.DXT5;
        }

        // Reads from RenderTexture.active into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var rt = RenderTexture.active;
            if (rt == null) return;
            bool filled = rt.pixels.Length > 0, asGiven = filled && StoredAsGiven;
            int x0 = (int)source.x, y0 = (int)source.y;
            // the part of the source rectangle that lies in both textures
            int from = Math.Max(0, Math.Max(-x0, -destX)), to = Math.Min((int)source.width, Math.Min(rt.w - x0, w - destX));
            for (int y = 0; y < (int)source.height && from < to; y++)
            {
                int sy = y0 + y, dy = destY + y;
                if (sy < 0 || sy >= rt.h || dy < 0 || dy >= h) continue;
                if (asGiven) { Array.Copy(rt.pixels, sy * rt.w + x0 + from, pixels, dy * w + destX + from, to - from); continue; }
                for (int x = from; x < to; x++) pixels[dy * w + destX + x] = Store(filled ? rt.pixels[sy * rt.w + x0 + x] : default);
            }
        }

        internal void LoadDecoded(int width, int height, Color32[] rowsFromBottom, bool alpha)
        {
            fmt = alpha ? TextureFormat.ARGB32 : TextureFormat.RGB24;
            Alloc(width, height);
            Array.Copy(rowsFromBottom, pixels, pixels.Length);
        }
    }

    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> pool = new List<RenderTexture>();
        bool created;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            name = "";
            w = width;
            h = height;
            this.depth = depth;
            this.format = format;
        }
        RenderTexture() { }

        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }

        public bool Create()
        {
            if (!created) pixels = new Color32[w * h];
            created = true;
            return true;
        }
        public void Release()
        {
            created = false;
            pixels = new Color32[0];
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            var rt = pool.FirstOrDefault(r => r.w == width && r.h == height && r.depth == depthBuffer && r.format == format && r.isDataSRGB == (readWrite != RenderTextureReadWrite.Linear));
            if (rt != null) pool.Remove(rt);
            else rt = new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer", isDataSRGB = readWrite != RenderTextureReadWrite.Linear };
            rt.Create();
            return rt;
        }
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && !pool.Contains(temp)) pool.Add(temp);
        }

        internal void Fill(Func<float, float, Color> sample)
        {
            Create();
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++) pixels[y * w + x] = sample((x + 0.5f) / w, (y + 0.5f) / h);
        }
    }

    public static class Graphics
    {
        // Copies source into dest, resampled to dest's size (bilinear for filtered textures).
        public static void Blit(Texture source, RenderTexture dest)
        {
            // A null dest does nothing here, whereas Unity blits to the screen.
            if (source == null || dest == null) return;
            // at the same size every pixel centre samples its own pixel
            if (source is Texture2D same && same.w == dest.w && same.h == dest.h && same.pixels.Length == dest.w * dest.h)
            {
                dest.Create();
                Array.Copy(same.pixels, dest.pixels, same.pixels.Length);
            }
            else if (source is Texture2D t2)
                dest.Fill((u, v) => t2.filterMode == FilterMode.Point ? t2.GetPixel((int)(u * t2.width), (int)(v * t2.height)) : t2.GetPixelBilinear(u, v));
            else
                dest.Fill((u, v) => source.w == 0 || source.h == 0 ? Color.clear : source.Pixel(Math.Min(source.w - 1, (int)(u * source.w)), Math.Min(source.h - 1, (int)(v * source.h))));
        }
    }

    public sealed class Sprite : Object
    {
        Sprite() { }
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;

        // pivot is given relative to the rect (0..1) and kept in pixels, as Sprite.pivot reports it.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture != null ? texture.name : "" };
    }
}
