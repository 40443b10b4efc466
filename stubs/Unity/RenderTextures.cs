// Stand-in for Unity's Texture, Texture2D, Sprite and ImageConversion: real pixel storage with mip levels and a PNG decoder.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Bilinear = 1, Trilinear = 2 }

    public class Texture : Object
    {
        internal int w, h;
        public int width => w;
        public int height => h;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
        public int anisoLevel = 1;
    }

    public class Texture2D : Texture
    {
        /// <summary>
        /// Pixels are kept as Color values exactly as set, with no rounding or clamping to the
        /// format, unlike Unity, where an RGBA32 or RGB24 texture stores 8 bits per channel.
        /// </summary>
        Color[][] levels;
        readonly bool mipChain;
        public TextureFormat format;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// linear is ignored here; in Unity it marks the texture's data as linear rather than sRGB.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false)
        {
            this.mipChain = mipChain; format = textureFormat;
            Resize(width, height);
        }

        void Resize(int width, int height)
        {
            w = Math.Max(1, width); h = Math.Max(1, height);
            int n = 1;
            if (mipChain) for (int m = Math.Max(w, h); m > 1; m >>= 1) n++;
            levels = new Color[n][];
            for (int i = 0; i < n; i++) levels[i] = new Color[LevelW(i) * LevelH(i)];
        }

        int LevelW(int m) => Math.Max(1, w >> m);
        int LevelH(int m) => Math.Max(1, h >> m);

        public int mipmapCount => levels.Length;

        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white) return white;
                white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                var px = new Color[16]; for (int i = 0; i < 16; i++) px[i] = Color.white;
                white.SetPixels(px); white.Apply();
                return white;
            }
        }

        public void SetPixels(Color[] colors, int miplevel = 0)
        {
            var l = levels[miplevel];
            if (colors.Length < l.Length) throw new ArgumentException("Texture2D.SetPixels: array too small");
            Array.Copy(colors, l, l.Length);
        }
        public void SetPixels32(Color32[] colors, int miplevel = 0)
        {
            var l = levels[miplevel];
            if (colors.Length < l.Length) throw new ArgumentException("Texture2D.SetPixels32: array too small");
            for (int i = 0; i < l.Length; i++) l[i] = colors[i];
        }
        public Color[] GetPixels() => (Color[])levels[0].Clone();
        public Color32[] GetPixels32()
        {
            var l = levels[0]; var r = new Color32[l.Length];
            for (int i = 0; i < l.Length; i++) r[i] = l[i];
            return r;
        }

        // Rebuilds every mip level below the first by 2x2 box filtering.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            // makeNoLongerReadable is ignored, so the pixels stay readable, unlike Unity, where
            // GetPixels then fails.
            if (!updateMipmaps) return;
            for (int m = 1; m < levels.Length; m++)
            {
                Color[] src = levels[m - 1], dst = levels[m];
                int sw = LevelW(m - 1), shh = LevelH(m - 1), dw = LevelW(m), dh = LevelH(m);
                for (int y = 0; y < dh; y++)
                    for (int x = 0; x < dw; x++)
                    {
                        int x0 = Math.Min(2 * x, sw - 1), x1 = Math.Min(2 * x + 1, sw - 1), y0 = Math.Min(2 * y, shh - 1), y1 = Math.Min(2 * y + 1, shh - 1);
                        dst[y * dw + x] = (src[y0 * sw + x0] + src[y0 * sw + x1] + src[y1 * sw + x0] + src[y1 * sw + x1]) * 0.25f;
                    }
            }
        }

        internal void Load(int width, int height, Color[] px, TextureFormat fmt)
        {
            format = fmt;
            Resize(width, height);
            Array.Copy(px, levels[0], px.Length);
            Apply(true);
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// rect and pivot are dropped and the sprite keeps only its texture, unlike Unity, whose
        /// sprite keeps that region and pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public static class ImageConversion
    {
        // Decodes an 8-bit (or 16-bit, high byte kept) non-interlaced PNG: grey, RGB, palette, grey-alpha, RGBA.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // Only PNG data decodes in this stub; JPG and any other data give false, whereas
            // Unity's LoadImage also reads JPG.
            if (tex == null || data == null || data.Length < 8 || data[0] != 0x89 || data[1] != (byte)'P' || data[2] != (byte)'N' || data[3] != (byte)'G') return false;
            int pos = 8, width = 0, height = 0, depth = 0, ctype = 0, interlace = 0;
            byte[] pal = null, trns = null;
            var idat = new MemoryStream();
            while (pos + 8 <= data.Length)
            {
                int len = (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
                string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                int body = pos + 8;
                if (len < 0 || body + len > data.Length) return false;
                if (type == "IHDR")
                {
                    width = (data[body] << 24) | (data[body + 1] << 16) | (data[body + 2] << 8) | data[body + 3];
                    height = (data[body + 4] << 24) | (data[body + 5] << 16) | (data[body + 6] << 8) | data[body + 7];
                    depth = data[body + 8]; ctype = data[body + 9]; interlace = data[body + 12];
                }
                else if (type == "PLTE") { pal = new byte[len]; Array.Copy(data, body, pal, 0, len); }
                else if (type == "tRNS") { trns = new byte[len]; Array.Copy(data, body, trns, 0, len); }
                else if (type == "IDAT") idat.Write(data, body, len);
                else if (type == "IEND") break;
                pos = body + len + 4;
            }
            if (width <= 0 || height <= 0 || interlace != 0 || (depth != 8 && depth != 16) || (ctype == 3 && (pal == null || depth != 8))) return false;
            int chans = ctype == 0 ? 1 : ctype == 2 ? 3 : ctype == 3 ? 1 : ctype == 4 ? 2 : ctype == 6 ? 4 : 0;
            if (chans == 0) return false;
            int bpp = chans * depth / 8, stride = width * bpp;
            var raw = new byte[(stride + 1) * height];
            idat.Position = 0;
            using (var z = new ZLibStream(idat, CompressionMode.Decompress))
            {
                int got = 0, n;
                while (got < raw.Length && (n = z.Read(raw, got, raw.Length - got)) > 0) got += n;
                if (got < raw.Length) return false;
            }
            var cur = new byte[stride]; var prev = new byte[stride];
            var px = new Color[width * height];
            for (int y = 0; y < height; y++)
            {
                int f = raw[y * (stride + 1)], off = y * (stride + 1) + 1;
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0, x = raw[off + i];
                    switch (f)
                    {
                        case 1: x += a; break;
                        case 2: x += b; break;
                        case 3: x += (a + b) >> 1; break;
                        case 4:
                            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                            x += pa <= pb && pa <= pc ? a : pb <= pc ? b : c; break;
                    }
                    cur[i] = (byte)x;
                }
                int row = (height - 1 - y) * width; // PNG rows run top-down, texture rows bottom-up
                int step = depth / 8;
                for (int xx = 0; xx < width; xx++)
                {
                    int o = xx * bpp;
                    byte S(int k) => cur[o + k * step];
                    byte r, g, bl, al = 255;
                    switch (ctype)
                    {
                        case 0: r = g = bl = S(0); break;
                        case 2: r = S(0); g = S(1); bl = S(2); break;
                        case 3:
                            int pi = cur[o]; r = pal[pi * 3]; g = pal[pi * 3 + 1]; bl = pal[pi * 3 + 2];
                            if (trns != null && pi < trns.Length) al = trns[pi]; break;
                        case 4: r = g = bl = S(0); al = S(1); break;
                        default: r = S(0); g = S(1); bl = S(2); al = S(3); break;
                    }
                    px[row + xx] = new Color(r / 255f, g / 255f, bl / 255f, al / 255f);
                }
                var t = prev; prev = cur; cur = t;
            }
            tex.Load(width, height, px, ctype == 4 || ctype == 6 || trns != null ? TextureFormat.RGBA32 : TextureFormat.RGB24);
            return true;
        }
    }
}
