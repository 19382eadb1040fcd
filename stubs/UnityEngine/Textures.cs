// Stands in for Unity's textures, render targets, Graphics.Blit, sprites and PNG loading: pixels are
// kept in memory (8 bits a channel) and copied and sampled on the CPU; nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7, ARGBHalf = 2 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        internal Color32[] _pixels = new Color32[0];
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        internal void Resize(int w, int h) { width = w; height = h; _pixels = new Color32[w * h]; }

        internal Color32 Texel(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = (x % width + width) % width; y = (y % height + height) % height; }
            else { x = Mathf.Clamp(x, 0, width - 1); y = Mathf.Clamp(y, 0, height - 1); }
            return _pixels[y * width + x];
        }

        // Bilinear between the four nearest texel centres, beyond the edges as the wrap mode says.
        internal Color Sample(float u, float v)
        {
            float x = u * width - 0.5f, y = v * height - 0.5f;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            return Color.Lerp(Color.Lerp(Texel(x0, y0), Texel(x0 + 1, y0), fx),
                              Color.Lerp(Texel(x0, y0 + 1), Texel(x0 + 1, y0 + 1), fx), fy);
        }
    }

    public class Texture2D : Texture
    {
        static Texture2D _white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Resize(width, height);
        }

        public TextureFormat format { get; internal set; }
        public bool isReadable { get; private set; } = true;

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white != null) return _white;
                _white = new Texture2D(4, 4) { name = "UnityWhite" };
                _white.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray());
                return _white;
            }
        }

        // Unity keeps a copy made no longer readable only on the graphics card: copies through a
        // render target still work, reads and writes from scripts do not.
        void Readable() { if (!isReadable) throw new UnityException("Texture is not readable"); }

        public Color GetPixelBilinear(float u, float v) { Readable(); return Sample(u, v); }
        public Color[] GetPixels() { Readable(); return _pixels.Select(p => (Color)p).ToArray(); }
        public Color32[] GetPixels32() { Readable(); return (Color32[])_pixels.Clone(); }
        public void SetPixels(Color[] colors) { Readable(); for (int i = 0; i < _pixels.Length; i++) _pixels[i] = colors[i]; }
        public void SetPixels32(Color32[] colors) { Readable(); Array.Copy(colors, _pixels, _pixels.Length); }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            Readable();
            if (makeNoLongerReadable) isReadable = false;
        }

        // Copies a rectangle of the active render target (origin bottom left) to (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var from = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y;
            for (int y = 0; y < (int)source.height; y++)
                Array.Copy(from._pixels, (sy + y) * from.width + sx, _pixels, (destY + y) * width + destX, (int)source.width);
        }
    }

    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> Free = new List<RenderTexture>();

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default,
            RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            this.format = format;
            Resize(width, height);
        }

        public static RenderTexture active { get; set; }
        public RenderTextureFormat format { get; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            var reused = Free.FirstOrDefault(t => t != null && t.width == width && t.height == height && t.format == format);
            if (reused == null) return new RenderTexture(width, height, depthBuffer, format, readWrite);
            Free.Remove(reused);
            return reused;
        }

        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null && !Free.Contains(temp)) Free.Add(temp); }
    }

    public static class Graphics
    {
        // Copies the source's pixels into dest, resampled bilinearly when the sizes differ; dest becomes active.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source.width == dest.width && source.height == dest.height) Array.Copy(source._pixels, dest._pixels, dest._pixels.Length);
            else
                for (int y = 0; y < dest.height; y++)
                    for (int x = 0; x < dest.width; x++)
                        dest._pixels[y * dest.width + x] = source.Sample((x + 0.5f) / dest.width, (y + 0.5f) / dest.height);
            RenderTexture.active = dest;
        }
    }

    public class Sprite : Object
    {
        Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        // pivot is given relative to the rect (0..1) and kept in pixels, as Unity does.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f,
            uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border };
    }

    public static class ImageConversion
    {
        // Decodes an 8-bit, non-interlaced PNG (grey, grey with alpha, RGB, RGBA or palette) into the texture.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (data == null || data.Length < 8 || Encoding.ASCII.GetString(data, 1, 3) != "PNG") return false;
            int Int(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            int w = 0, h = 0, type = 0;
            byte[] palette = null, alpha = new byte[0];
            var packed = new MemoryStream();
            for (int at = 8; at + 8 <= data.Length;)
            {
                int length = Int(at), body = at + 8;
                string kind = Encoding.ASCII.GetString(data, at + 4, 4);
                if (kind == "IHDR")
                {
                    w = Int(body); h = Int(body + 4); type = data[body + 9];
                    if (data[body + 8] != 8 || data[body + 12] != 0) return false;
                }
                else if (kind == "PLTE") palette = data.Skip(body).Take(length).ToArray();
                else if (kind == "tRNS") alpha = data.Skip(body).Take(length).ToArray();
                else if (kind == "IDAT") packed.Write(data, body, length);
                else if (kind == "IEND") break;
                at = body + length + 4;
            }
            int channels = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (w <= 0 || h <= 0 || channels == 0 || type == 3 && palette == null) return false;

            int stride = w * channels;
            var raw = new byte[(stride + 1) * h];
            packed.Position = 2; // past the zlib header
            using (var inflate = new DeflateStream(packed, CompressionMode.Decompress))
                for (int n = 0, read; n < raw.Length && (read = inflate.Read(raw, n, raw.Length - n)) > 0;) n += read;

            var pixels = new Color32[w * h];
            byte[] line = new byte[stride], previous = new byte[stride];
            for (int y = 0; y < h; y++)
            {
                int filter = raw[y * (stride + 1)];
                Array.Copy(raw, y * (stride + 1) + 1, line, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= channels ? line[i - channels] : 0, b = previous[i], c = i >= channels ? previous[i - channels] : 0;
                    int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                    int paeth = pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
                    line[i] = (byte)(line[i] + filter switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => paeth, _ => 0 });
                }
                // PNG rows run top down, Unity's bottom up.
                for (int x = 0, o = (h - 1 - y) * w; x < w; x++)
                {
                    int i = x * channels;
                    pixels[o + x] = type switch
                    {
                        0 => new Color32(line[i], line[i], line[i], 255),
                        4 => new Color32(line[i], line[i], line[i], line[i + 1]),
                        2 => new Color32(line[i], line[i + 1], line[i + 2], 255),
                        6 => new Color32(line[i], line[i + 1], line[i + 2], line[i + 3]),
                        _ => new Color32(palette[line[i] * 3], palette[line[i] * 3 + 1], palette[line[i] * 3 + 2], line[i] < alpha.Length ? alpha[line[i]] : (byte)255),
                    };
                }
                (line, previous) = (previous, line);
            }
            tex.Resize(w, h);
            tex.format = TextureFormat.RGBA32;
            tex.SetPixels32(pixels);
            tex.Apply(false, markNonReadable);
            return true;
        }
    }
}
