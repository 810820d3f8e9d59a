// Stand-in for UnityEngine.ImageConversion (Unity's own engine is not available here): LoadImage decodes a PNG
// (8-bit grey, grey+alpha, RGB, RGBA, palette; 16-bit samples; interlaced or not) into the texture's pixels and
// resizes the texture to the image, as Unity does. Other data (JPEG included) is not decoded: LoadImage returns
// false and leaves the texture as it was.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null) return false;
            if (!Png.TryDecode(data, out int w, out int h, out var pixels, out bool alpha)) return false;
            tex.LoadDecoded(w, h, pixels, alpha);
            if (markNonReadable) tex.Apply(false, true);
            return true;
        }
    }

    static class Png
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // Pixels come back with the bottom row first, as Texture2D keeps them.
        internal static bool TryDecode(byte[] data, out int width, out int height, out Color32[] pixels, out bool alpha)
        {
            width = height = 0;
            pixels = null;
            alpha = false;
            try
            {
                if (data.Length < 8) return false;
                for (int i = 0; i < 8; i++) if (data[i] != Signature[i]) return false;
                int pos = 8, bitDepth = 0, colorType = 0, interlace = 0;
                byte[] palette = null, trns = null;
                var idat = new MemoryStream();
                while (pos + 8 <= data.Length)
                {
                    int len = BigEndian(data, pos);
                    string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                    int body = pos + 8;
                    if (len < 0 || body + len > data.Length) return false;
                    switch (type)
                    {
                        case "IHDR":
                            width = BigEndian(data, body);
                            height = BigEndian(data, body + 4);
                            bitDepth = data[body + 8];
                            colorType = data[body + 9];
                            interlace = data[body + 12];
                            break;
                        case "PLTE": palette = Slice(data, body, len); break;
                        case "tRNS": trns = Slice(data, body, len); break;
                        case "IDAT": idat.Write(data, body, len); break;
                    }
                    if (type == "IEND") break;
                    pos = body + len + 4;
                }
                if (width <= 0 || height <= 0) return false;
                int channels = colorType == 0 ? 1 : colorType == 2 ? 3 : colorType == 3 ? 1 : colorType == 4 ? 2 : colorType == 6 ? 4 : 0;
                if (channels == 0 || (colorType == 3 && palette == null)) return false;

                // zlib: a 2-byte header, then deflate data.
                idat.Position = 2;
                var raw = new MemoryStream();
                using (var z = new DeflateStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
                var bytes = raw.ToArray();

                int wd = width;
                var top = new Color32[width * height];
                int bitsPerPixel = channels * bitDepth;
                int bpp = Math.Max(1, bitsPerPixel / 8);
                int offset = 0;
                if (interlace == 0)
                {
                    offset = Pass(bytes, offset, width, height, bitsPerPixel, bpp, (x, y, px) => top[y * wd + x] = px, colorType, bitDepth, palette, trns);
                }
                else
                {
                    int[] sx = { 0, 4, 0, 2, 0, 1, 0 }, sy = { 0, 0, 4, 0, 2, 0, 1 }, dx = { 8, 8, 4, 4, 2, 2, 1 }, dy = { 8, 8, 8, 4, 4, 2, 2 };
                    for (int p = 0; p < 7; p++)
                    {
                        int pw = (width - sx[p] + dx[p] - 1) / dx[p], ph = (height - sy[p] + dy[p] - 1) / dy[p];
                        if (pw <= 0 || ph <= 0) continue;
                        int pp = p;
                        offset = Pass(bytes, offset, pw, ph, bitsPerPixel, bpp,
                            (x, y, px) => top[(sy[pp] + y * dy[pp]) * wd + sx[pp] + x * dx[pp]] = px, colorType, bitDepth, palette, trns);
                    }
                }

                pixels = new Color32[width * height];
                for (int y = 0; y < height; y++) Array.Copy(top, (height - 1 - y) * width, pixels, y * width, width);
                alpha = colorType == 4 || colorType == 6 || trns != null;
                return true;
            }
            catch (Exception)
            {
                pixels = null;
                return false;
            }
        }

        static int Pass(byte[] bytes, int offset, int w, int h, int bitsPerPixel, int bpp, Action<int, int, Color32> put,
                        int colorType, int bitDepth, byte[] palette, byte[] trns)
        {
            int stride = (w * bitsPerPixel + 7) / 8;
            var prev = new byte[stride];
            var line = new byte[stride];
            for (int y = 0; y < h; y++)
            {
                int filter = bytes[offset++];
                Array.Copy(bytes, offset, line, 0, stride);
                offset += stride;
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? line[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                    switch (filter)
                    {
                        case 1: line[i] = (byte)(line[i] + a); break;
                        case 2: line[i] = (byte)(line[i] + b); break;
                        case 3: line[i] = (byte)(line[i] + ((a + b) >> 1)); break;
                        case 4: line[i] = (byte)(line[i] + Paeth(a, b, c)); break;
                    }
                }
                for (int x = 0; x < w; x++) put(x, y, Pixel(line, x, colorType, bitDepth, palette, trns));
                var t = prev; prev = line; line = t;
            }
            return offset;
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        // Sample n of the row, scaled to 8 bits (16-bit samples keep their high byte).
        static int Sample(byte[] line, int n, int bitDepth, out int raw)
        {
            if (bitDepth == 8) { raw = line[n]; return raw; }
            if (bitDepth == 16) { raw = line[n * 2] << 8 | line[n * 2 + 1]; return line[n * 2]; }
            int perByte = 8 / bitDepth, shift = 8 - bitDepth * (n % perByte + 1);
            raw = (line[n / perByte] >> shift) & ((1 << bitDepth) - 1);
            return raw * 255 / ((1 << bitDepth) - 1);
        }

        static Color32 Pixel(byte[] line, int x, int colorType, int bitDepth, byte[] palette, byte[] trns)
        {
            switch (colorType)
            {
                case 0:
                {
                    int g = Sample(line, x, bitDepth, out int raw);
                    byte a = trns != null && trns.Length >= 2 && raw == (trns[0] << 8 | trns[1]) ? (byte)0 : (byte)255;
                    return new Color32((byte)g, (byte)g, (byte)g, a);
                }
                case 2:
                {
                    int r = Sample(line, x * 3, bitDepth, out int rr), g = Sample(line, x * 3 + 1, bitDepth, out int rg), b = Sample(line, x * 3 + 2, bitDepth, out int rb);
                    byte a = trns != null && trns.Length >= 6 && rr == (trns[0] << 8 | trns[1]) && rg == (trns[2] << 8 | trns[3]) && rb == (trns[4] << 8 | trns[5]) ? (byte)0 : (byte)255;
                    return new Color32((byte)r, (byte)g, (byte)b, a);
                }
                case 3:
                {
                    Sample(line, x, bitDepth, out int i);
                    byte a = trns != null && i < trns.Length ? trns[i] : (byte)255;
                    return i * 3 + 2 < palette.Length ? new Color32(palette[i * 3], palette[i * 3 + 1], palette[i * 3 + 2], a) : new Color32(0, 0, 0, a);
                }
                case 4:
                {
                    int g = Sample(line, x * 2, bitDepth, out _), a = Sample(line, x * 2 + 1, bitDepth, out _);
                    return new Color32((byte)g, (byte)g, (byte)g, (byte)a);
                }
                default:
                {
                    int r = Sample(line, x * 4, bitDepth, out _), g = Sample(line, x * 4 + 1, bitDepth, out _), b = Sample(line, x * 4 + 2, bitDepth, out _), a = Sample(line, x * 4 + 3, bitDepth, out _);
                    return new Color32((byte)r, (byte)g, (byte)b, (byte)a);
                }
            }
        }

        static int BigEndian(byte[] d, int i) => d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3];
        static byte[] Slice(byte[] d, int i, int n) { var r = new byte[n]; Array.Copy(d, i, r, 0, n); return r; }
    }
}
