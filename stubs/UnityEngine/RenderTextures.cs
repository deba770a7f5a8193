// Stand-in for UnityEngine (renderers, assets, UI, input), not the real library.
// Textures keep Color32 pixels (row 0 = bottom, as Unity); Blit/ReadPixels copy them; LoadImage decodes PNG.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, DXT1 = 10 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear }

    public class Texture : Object
    {
        internal int _width, _height;
        internal Color32[] _pixels = Array.Empty<Color32>();

        public virtual int width => _width;
        public virtual int height => _height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        internal void Allocate(int w, int h)
        {
            if (w < 0 || h < 0) throw new ArgumentException($"Invalid texture size {w}x{h}.");
            _width = w; _height = h;
            _pixels = new Color32[w * h];
        }

        // Nearest texel for a wrapped/clamped coordinate.
        internal int Wrap(int c, int size)
        {
            switch (wrapMode)
            {
                case TextureWrapMode.Repeat: return ((c % size) + size) % size;
                case TextureWrapMode.Mirror:
                    int p = ((c % (2 * size)) + 2 * size) % (2 * size);
                    return p < size ? p : 2 * size - 1 - p;
                case TextureWrapMode.MirrorOnce:
                    int a = c < 0 ? -c - 1 : c;
                    return Math.Min(a, size - 1);
                default: return Math.Clamp(c, 0, size - 1);
            }
        }

        protected internal override Object CloneAsset()
        {
            var t = (Texture)base.CloneAsset();
            t._pixels = (Color32[])_pixels.Clone();
            return t;
        }
    }

    public class Texture2D : Texture
    {
        private bool _readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Allocate(width, height);
            format = textureFormat;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log2(Math.Max(1, Math.Max(width, height)))) : 1;
        }

        public TextureFormat format { get; private set; }
        public int mipmapCount { get; private set; }

        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (_width == 0 || _height == 0) return;
            _pixels[Wrap(y, _height) * _width + Wrap(x, _width)] = Fit(color);
        }

        public Color32[] GetPixels32()
        {
            CheckReadable();
            return (Color32[])_pixels.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length != _pixels.Length)
                throw new ArgumentException($"SetPixels32: array has {colors.Length} pixels, texture '{name}' needs {_pixels.Length}.");
            for (int i = 0; i < colors.Length; i++) _pixels[i] = Fit(colors[i]);
        }

        // Copies a rectangle of RenderTexture.active (pixel coordinates, bottom-left origin) to (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture rt = RenderTexture.active;
            if (rt == null)
            {
                Console.Error.WriteLine("ReadPixels: no active RenderTexture (there is no screen in this stand-in).");
                return;
            }
            int sx0 = (int)source.x, sy0 = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    int sx = sx0 + i, sy = sy0 + j, dx = destX + i, dy = destY + j;
                    // Source or destination pixels out of range are skipped silently here; Unity
                    // logs an out-of-bounds error instead.
                    if (sx < 0 || sy < 0 || sx >= rt._width || sy >= rt._height) continue;
                    if (dx < 0 || dy < 0 || dx >= _width || dy >= _height) continue;
                    _pixels[dy * _width + dx] = Fit(rt._pixels[sy * rt._width + sx]);
                }
        }

        /// <summary>
        /// Only makeNoLongerReadable has an effect in this stub; Unity's Apply also uploads the
        /// pixels to the GPU and, with updateMipmaps, rebuilds the mip levels.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) _readable = false;
        }

        // LoadImage: the decoded image replaces size, format and pixels.
        internal void Replace(int w, int h, TextureFormat fmt, Color32[] pixels, bool readable)
        {
            _width = w; _height = h; format = fmt; _pixels = pixels; _readable = readable;
            mipmapCount = mipmapCount > 1 ? 1 + (int)Math.Floor(Math.Log2(Math.Max(1, Math.Max(w, h)))) : 1;
        }

        private Color32 Fit(Color32 c)
        {
            if (format == TextureFormat.RGB24 || format == TextureFormat.DXT1) c.a = 255;
            else if (format == TextureFormat.Alpha8) { c.r = 255; c.g = 255; c.b = 255; }
            return c;
        }

        private void CheckReadable()
        {
            // Unity throws UnityException for an unreadable texture, while this stub throws
            // InvalidOperationException, so a catch clause written for one will not catch the
            // other.
            if (!_readable) throw new InvalidOperationException($"Texture '{name}' is not readable.");
        }
    }

    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> s_free = new List<RenderTexture>();

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            Allocate(width, height);
            this.depth = depth;
            this.format = format;
        }

        public static RenderTexture active { get; set; }
        public int depth { get; }
        public RenderTextureFormat format { get; }

        // Temporaries are pooled: a released one of the same description is handed out again.
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            lock (s_free)
            {
                for (int i = 0; i < s_free.Count; i++)
                {
                    RenderTexture rt = s_free[i];
                    if (rt == null) { s_free.RemoveAt(i--); continue; }
                    if (rt._width == width && rt._height == height && rt.depth == depthBuffer && rt.format == format)
                    {
                        s_free.RemoveAt(i);
                        return rt;
                    }
                }
            }
            return new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer " + width + "x" + height };
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null) return;
            if (active == temp) active = null;
            lock (s_free)
                if (!s_free.Contains(temp)) s_free.Add(temp);
        }
    }

    public static class Graphics
    {
        // Copies source into dest with nearest-neighbour resampling (no shader; dest null = screen, not kept).
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (dest == null || dest._width == 0 || dest._height == 0) return;
            int sw = source._width, sh = source._height, dw = dest._width, dh = dest._height;
            for (int y = 0; y < dh; y++)
                for (int x = 0; x < dw; x++)
                {
                    if (sw == 0 || sh == 0) { dest._pixels[y * dw + x] = default; continue; }
                    // filterMode is ignored and the nearest texel is always taken; Unity's blit
                    // samples bilinearly from a texture whose filterMode is Bilinear.
                    int sx = Math.Min(sw - 1, (int)((x + 0.5f) * sw / dw));
                    int sy = Math.Min(sh - 1, (int)((y + 0.5f) * sh / dh));
                    dest._pixels[y * dw + x] = source._pixels[sy * sw + sx];
                }
        }
    }

    public class Sprite : Object
    {
        private Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        // pivot is given normalised (0..1 of rect) and kept in pixels, as Unity does.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            return new Sprite
            {
                texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
            };
        }
    }

    public static class ImageConversion
    {
        // Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule") lands here.
        [ModuleInitializer]
        internal static void HookModuleNames()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
                new AssemblyName(args.Name).Name == "UnityEngine.ImageConversionModule" ? typeof(ImageConversion).Assembly : null;
        }

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            // Only PNG data decodes here, and anything else returns false; Unity's LoadImage also
            // accepts JPG data.
            if (data == null || !Png.TryDecode(data, out int w, out int h, out Color32[] px, out bool alpha)) return false;
            tex.Replace(w, h, alpha ? TextureFormat.RGBA32 : TextureFormat.RGB24, px, !markNonReadable);
            return true;
        }
    }

    // PNG reader: 8-bit greyscale, grey+alpha, RGB, RGBA and palette images, not interlaced.
    internal static class Png
    {
        public static bool TryDecode(byte[] d, out int w, out int h, out Color32[] px, out bool alpha)
        {
            w = h = 0; px = null; alpha = false;
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (d.Length < 8) return false;
            for (int i = 0; i < 8; i++) if (d[i] != sig[i]) return false;
            int depth = 0, type = -1, interlace = 0;
            byte[] palette = null, trns = null;
            var idat = new MemoryStream();
            int pos = 8;
            while (pos + 8 <= d.Length)
            {
                int len = (d[pos] << 24) | (d[pos + 1] << 16) | (d[pos + 2] << 8) | d[pos + 3];
                string kind = System.Text.Encoding.ASCII.GetString(d, pos + 4, 4);
                int body = pos + 8;
                if (len < 0 || body + len + 4 > d.Length) return false;
                if (kind == "IHDR")
                {
                    w = BE(d, body); h = BE(d, body + 4);
                    depth = d[body + 8]; type = d[body + 9]; interlace = d[body + 12];
                }
                else if (kind == "PLTE") palette = d[body..(body + len)];
                else if (kind == "tRNS") trns = d[body..(body + len)];
                else if (kind == "IDAT") idat.Write(d, body, len);
                else if (kind == "IEND") break;
                pos = body + len + 4;
            }
            int channels = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            // Any other bit depth, and any interlaced image, fails here, so LoadImage returns
            // false where Unity would decode the image.
            if (w <= 0 || h <= 0 || depth != 8 || channels == 0 || interlace != 0) return false;
            if (type == 3 && palette == null) return false;
            int stride = w * channels;
            byte[] raw = new byte[(stride + 1) * h];
            try
            {
                idat.Position = 0;
                using var z = new ZLibStream(idat, CompressionMode.Decompress);
                int got = 0, n;
                while (got < raw.Length && (n = z.Read(raw, got, raw.Length - got)) > 0) got += n;
                if (got < raw.Length) return false;
            }
            catch (InvalidDataException) { return false; }

            byte[] cur = new byte[stride], prev = new byte[stride];
            px = new Color32[w * h];
            for (int row = 0; row < h; row++)
            {
                int f = raw[row * (stride + 1)];
                Buffer.BlockCopy(raw, row * (stride + 1) + 1, cur, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= channels ? cur[i - channels] : 0, b = prev[i], c = i >= channels ? prev[i - channels] : 0;
                    int add = f switch { 0 => 0, 1 => a, 2 => b, 3 => (a + b) / 2, 4 => Paeth(a, b, c), _ => -1 };
                    if (add < 0) return false;
                    cur[i] = (byte)(cur[i] + add);
                }
                int y = h - 1 - row; // PNG rows run top-down, Unity rows bottom-up
                for (int x = 0; x < w; x++)
                {
                    int o = x * channels;
                    Color32 p;
                    switch (type)
                    {
                        case 0: p = new Color32(cur[o], cur[o], cur[o], 255); break;
                        case 4: p = new Color32(cur[o], cur[o], cur[o], cur[o + 1]); break;
                        case 2: p = new Color32(cur[o], cur[o + 1], cur[o + 2], 255); break;
                        case 6: p = new Color32(cur[o], cur[o + 1], cur[o + 2], cur[o + 3]); break;
                        default:
                            int k = cur[o];
                            if (3 * k + 2 >= palette.Length) return false;
                            p = new Color32(palette[3 * k], palette[3 * k + 1], palette[3 * k + 2],
                                trns != null && k < trns.Length ? trns[k] : (byte)255);
                            break;
                    }
                    px[y * w + x] = p;
                }
                (cur, prev) = (prev, cur);
            }
            alpha = type == 4 || type == 6 || (type == 3 && trns != null);
            return true;
        }

        private static int BE(byte[] d, int i) => (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3];

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }
}
