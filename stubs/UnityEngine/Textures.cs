// Stands in for Unity's textures, render targets, Graphics.Blit, sprites and PNG loading: pixels are
// kept in memory (8 bits a channel) and copied and sampled on the CPU; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;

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

        /// <summary>
        /// updateMipmaps does nothing: this stub keeps no mip levels, while Unity rebuilds them.
        /// </summary>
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

        /// <summary>
        /// depth and readWrite are ignored here; every target is 8-bit RGBA in memory.
        /// </summary>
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
            // Unity's pool also matches depth, antialiasing and the other descriptor settings;
            // this stub matches only width, height and format.
            var reused = Free.FirstOrDefault(t => t != null && t.width == width && t.height == height && t.format == format);
            if (reused == null) return new RenderTexture(width, height, depthBuffer, format, readWrite);
            Free.Remove(reused);
            return reused;
        }

        /// <summary>
        /// A released target stays in the list for good here, while Unity frees pooled targets that
        /// go unused.
        /// </summary>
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
        // Decodes the image (PNG, JPG and the other formats stb_image reads) into the texture as RGBA32.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            int w = image.Width, h = image.Height;
            var pixels = new Color32[w * h];
            // The image's rows run top down, Unity's bottom up.
            for (int y = 0; y < h; y++)
                for (int x = 0, i = y * w * 4, o = (h - 1 - y) * w; x < w; x++, i += 4)
                    pixels[o + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
            tex.Resize(w, h);
            // Always RGBA32 here, while Unity picks the texture format from the image, RGB24 for a
            // JPG among them.
            tex.format = TextureFormat.RGBA32;
            tex.SetPixels32(pixels);
            tex.Apply(false, markNonReadable);
            return true;
        }
    }
}
