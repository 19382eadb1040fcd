/*
 * Makes tier-coloured copies of portal art: frame materials, icons, particle gradients and
 * particle materials, plus carved textures and hue-shifted sprites. Each pixel edit goes through
 * Read, which blits the source into a temporary render texture and copies it into a new readable
 * Texture2D, so textures that are not readable can still be edited. Frame and Particle cache per
 * tier prefab and material name; Icon, Carve and HueSprite build new objects on each call.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BrasaVo.ProgressivePortals
{
    public static class Repaint
    {
        /// <summary>
        /// Keys are tier prefab, a slash and material name; entries are never removed, and
        /// same-named materials share one result per tier.
        /// </summary>
        private static readonly Dictionary<string, Material> Frames = new Dictionary<string, Material>();
        private static readonly Dictionary<string, Material> Particles = new Dictionary<string, Material>();

        /// <summary>
        /// Copies the material, passes each texel of its main texture, if any, through FrameColour
        /// and rebuilds mipmaps; a level-2 tier also gets glossiness 0.45 where the shader has it.
        /// Later calls return the cached copy even if the tier's colours changed.
        /// </summary>
        public static Material Frame(Material original, Tier tier)
        {
            string key = tier.Prefab + "/" + original.name;
            if (Frames.TryGetValue(key, out var made)) return made;

            var frame = new Material(original);
            frame.name = original.name + "_" + tier.Prefab;
            if (original.mainTexture != null)
            {
                var source = Read(original.mainTexture, new Rect(0, 0, original.mainTexture.width, original.mainTexture.height), mipmaps: true);
                var pixels = source.GetPixels32();
                for (int i = 0; i < pixels.Length; i++) pixels[i] = FrameColour(pixels[i], tier);
                source.SetPixels32(pixels);
                source.name = original.mainTexture.name + "_" + tier.Prefab;
                source.Apply(updateMipmaps: true, makeNoLongerReadable: true);
                frame.mainTexture = source;
            }
            if (frame.HasProperty("_Glossiness") && tier.Level == 2) frame.SetFloat("_Glossiness", 0.45f);

            Frames[key] = frame;
            return frame;
        }

        /// <summary>What one texel of the frame becomes: its brightness is kept, raised by the tier's floor, and worn in the tier's hue. Alpha is left alone.</summary>
        public static Color FrameColour(Color c, Tier tier)
        {
            // Only the source brightness survives; FrameHue is in degrees. Example: value 0.5 with
            // FrameFloor 0.2 and FrameValue 0.6 gives 0.2 + 0.3 = 0.5, and value 1 gives 0.8.
            Color.RGBToHSV(c, out _, out _, out var value);
            var h = Color.HSVToRGB(tier.FrameHue / 360f, tier.FrameSaturation, Mathf.Clamp01(tier.FrameFloor + value * tier.FrameValue));
            h.a = c.a;
            return h;
        }

        /// <summary>
        /// Reads only the icon's own rectangle of its texture, which may be an atlas. The
        /// recolouring follows FrameColour but with minimums: saturation at least 0.35, floor at
        /// least 0.25, scale at least 0.45. It then moves each texel a quarter of the way toward
        /// Glow and returns a new centre-pivot sprite.
        /// </summary>
        public static Sprite Icon(Sprite icon, Tier tier)
        {
            var rect = icon.textureRect;
            var source = Read(icon.texture, rect, false);
            var pixels = source.GetPixels32();
            for (int i = 0; i < pixels.Length; i++)
            {
                var c = (Color)pixels[i];
                if (c.a <= 0) continue;
                Color.RGBToHSV(c, out _, out _, out var value);
                var h = Color.HSVToRGB(tier.FrameHue / 360f, Mathf.Max(tier.FrameSaturation, 0.35f),
                    Mathf.Clamp01(Mathf.Max(tier.FrameFloor, 0.25f) + value * Mathf.Max(tier.FrameValue, 0.45f)));
                h = Color.Lerp(h, tier.Glow, 0.25f);
                h.a = c.a;
                pixels[i] = h;
            }
            source.SetPixels32(pixels);
            source.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            source.name = icon.name + "_" + tier.Prefab;
            var sprite = Sprite.Create(source, new Rect(0, 0, source.width, source.height), new Vector2(0.5f, 0.5f), icon.pixelsPerUnit);
            sprite.name = source.name;
            return sprite;
        }

        /// <summary>
        /// Each mode's colours or gradients go through Tint; any other mode, such as RandomColor,
        /// comes back unchanged.
        /// </summary>
        public static ParticleSystem.MinMaxGradient Gradient(ParticleSystem.MinMaxGradient gradient, Tier tier)
        {
            switch (gradient.mode)
            {
                case ParticleSystemGradientMode.Color: return new ParticleSystem.MinMaxGradient(Tint(gradient.color, tier));
                case ParticleSystemGradientMode.TwoColors: return new ParticleSystem.MinMaxGradient(Tint(gradient.colorMin, tier), Tint(gradient.colorMax, tier));
                case ParticleSystemGradientMode.Gradient: return new ParticleSystem.MinMaxGradient(Tint(gradient.gradient, tier));
                case ParticleSystemGradientMode.TwoGradients: return new ParticleSystem.MinMaxGradient(Tint(gradient.gradientMin, tier), Tint(gradient.gradientMax, tier));
                default: return gradient;
            }
        }

        private static Gradient Tint(Gradient g, Tier tier)
        {
            // Null stays null; colour keys keep their times, and alpha keys are reused as they
            // are.
            if (g == null) return null;
            var h = new Gradient { mode = g.mode };
            h.SetKeys(g.colorKeys.Select(k => new GradientColorKey(Tint(k.color, tier), k.time)).ToArray(), g.alphaKeys);
            return h;
        }

        private static Color Tint(Color c, Tier tier)
        {
            Color.RGBToHSV(c, out _, out var s, out var value);
            // Colours with saturation under 0.15 come back unchanged, so whites, greys and blacks
            // are not tinted.
            if (s < 0.15f) return c;
            Color.RGBToHSV(tier.Glow, out var h, out var gs, out _);
            // Hue comes from Glow, saturation is the lower of the two (source 0.6 against Glow 0.4
            // gives 0.4), and the source's brightness is kept, above 1 included, thanks to hdr.
            var t = Color.HSVToRGB(h, Mathf.Min(s, gs), value, hdr: true);
            t.a = c.a;
            return t;
        }

        /// <summary>
        /// Texture properties whose name contains grad or ramp, in any case, are tinted texel by
        /// texel, then every colour property the shader declares. When nothing changes, the
        /// original material itself is cached and returned.
        /// </summary>
        public static Material Particle(Material original, Tier tier)
        {
            if (original == null) return null;
            var key = tier.Prefab + "/" + original.name;
            if (Particles.TryGetValue(key, out var made)) return made;

            var particle = original;
            foreach (var property in original.GetTexturePropertyNames())
            {
                if (property.IndexOf("grad", System.StringComparison.OrdinalIgnoreCase) < 0 && property.IndexOf("ramp", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                var texture = original.GetTexture(property);
                if (texture == null) continue;
                // The copy is made at the first change only; every later change, in this loop or
                // the colour loop below, goes onto that same copy, and the original is never
                // edited.
                if (particle == original)
                {
                    var forked = new Material(original);
                    forked.name = original.name + "_" + tier.Prefab;
                    particle = forked;
                }
                var source = Read(texture, new Rect(0, 0, texture.width, texture.height), false);
                var pixels = source.GetPixels32();
                for (int i = 0; i < pixels.Length; i++) pixels[i] = Tint(pixels[i], tier);
                source.SetPixels32(pixels);
                // Wrap and filter modes are copied, since a new Texture2D has its own defaults.
                source.wrapMode = texture.wrapMode;
                source.filterMode = texture.filterMode;
                source.Apply(updateMipmaps: false, makeNoLongerReadable: false);
                particle.SetTexture(property, source);
                Plugin.Log.LogDebug(tier.Prefab + ": repainted " + original.name + "." + property);
            }

            var shader = original.shader;
            for (int index = 0; shader != null && index < shader.GetPropertyCount(); index++)
            {
                if (shader.GetPropertyType(index) != UnityEngine.Rendering.ShaderPropertyType.Color) continue;
                var name = shader.GetPropertyName(index);
                var was = original.GetColor(name);
                var now = Tint(was, tier);
                if (now == was) continue;
                if (particle == original)
                {
                    var forked = new Material(original);
                    forked.name = original.name + "_" + tier.Prefab;
                    particle = forked;
                }
                particle.SetColor(name, now);
            }

            Particles[key] = particle;
            return particle;
        }

        /// <summary>
        /// Builds a new 1024 by 1024 mipmapped texture. The surface, or the plain colour when there
        /// is none, is sampled with scale and offset baked in, then darkened by depth or pushed
        /// toward groove where the normalised mark map is bright. Example: a mark of 0.3 gives 0.44
        /// between 0.18 and 0.45, smoothed to about 0.42, so with depth 0.4 the texel becomes about
        /// 0.83 of the surface colour.
        /// </summary>
        internal static Texture2D Carve(Texture surface, Vector2 scale, Vector2 offset, Color plain, Texture marks, float depth, Color? groove = null)
        {
            Texture2D face = surface != null ? Readable(surface) : null;
            var map = Readable(marks);
            var all = map.GetPixels();
            // The brightest grey value. The 0.01 floor avoids a division by zero on an all-black
            // map.
            float brightest = 0.01f;
            foreach (var p in all) brightest = Mathf.Max(brightest, p.grayscale);
            var mw = map.width;
            var mh = map.height;
            var mask = new float[mw * mh];
            for (int i = 0; i < mask.Length; i++) mask[i] = all[i].grayscale / brightest;

            int width = 1024, height = 1024;
            var pixels = new Color[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    float u = (x + 0.5f) / width, v = (y + 0.5f) / height;
                    var under = face != null
                        ? face.GetPixelBilinear(u * scale.x + offset.x, v * scale.y + offset.y)
                        : plain;
                    var groovedTo = under * (1f - depth);
                    float open = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.18f, 0.45f, Sample(u, v, mw, mh, mask)));
                    var carved = groove.HasValue
                        ? Color.Lerp(under, groove.Value, open)
                        : Color.Lerp(under, groovedTo, open);
                    // Alpha comes from the surface, so carving never changes transparency even
                    // though the darkened colour scaled it too.
                    carved.a = under.a;
                    pixels[y * width + x] = carved;
                }
            }

            // The readable copies were only needed for reading.
            if (face != null) Object.Destroy(face);
            Object.Destroy(map);

            var texture = new Texture2D(width, height, TextureFormat.RGBA32, true);
            texture.name = (surface != null ? surface.name : "plain") + "_carved";
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.SetPixels(pixels);
            texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return texture;
        }

        /// <summary>
        /// Does nothing if the material, marks, property or its texture is missing. Tiling and
        /// offset are baked in by Carve and then reset to 1 and 0, so they are not applied twice.
        /// Each call gives the renderer a new material.
        /// </summary>
        internal static void Carve(MeshRenderer frame, Texture marks, float depth, Color? groove = null, string property = "_MainTex")
        {
            var original = frame.sharedMaterial;
            if (original == null || marks == null || !original.HasProperty(property)) return;
            var surface = original.GetTexture(property);
            if (surface == null) return;
            var carved = new Material(original);
            carved.name = original.name + "_carved";
            carved.SetTexture(property, Carve(surface,
                original.GetTextureScale(property), original.GetTextureOffset(property),
                Color.white, marks, depth, groove));
            carved.SetTextureScale(property, Vector2.one);
            carved.SetTextureOffset(property, Vector2.zero);
            frame.sharedMaterial = carved;
        }

        /// <summary>
        /// Reads the sprite's own rectangle, moves every texel with saturation of at least 0.08 to
        /// hue (0 to 1), keeps brightness, and raises saturation to at least 0.8 times the given
        /// one, capped at 1. Pivot, pixels per unit and border carry over, the pivot turned into
        /// the fraction of the rectangle Sprite.Create expects; a hue of 0.5 names it _hue180.
        /// </summary>
        internal static Sprite HueSprite(Sprite sprite, float hue, float saturation)
        {
            if (sprite == null || sprite.texture == null) return null;
            var rect = sprite.textureRect;
            var source = Read(sprite.texture, rect, false);
            var pixels = source.GetPixels32();
            for (int i = 0; i < pixels.Length; i++)
            {
                var c = (Color)pixels[i];
                Color.RGBToHSV(c, out var hueOf, out var s, out var value);
                if (s < 0.08f) continue;
                var h = Color.HSVToRGB(hue, Mathf.Min(1f, Mathf.Max(s, saturation * 0.8f)), value);
                h.a = c.a;
                pixels[i] = h;
            }
            source.SetPixels32(pixels);
            source.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            var coloured = Sprite.Create(source, new Rect(0, 0, source.width, source.height),
                sprite.pivot / rect.size, sprite.pixelsPerUnit, 0, SpriteMeshType.FullRect, sprite.border);
            coloured.name = sprite.name + "_hue" + Mathf.RoundToInt(hue * 360f);
            return coloured;
        }

        /// <summary>
        /// Bilinear mask sample clamped at the edges; the half-texel shift aligns with texel
        /// centres. Example: u 0.5 on a 4-wide mask gives x 1.5, blending columns 1 and 2 equally.
        /// </summary>
        private static float Sample(float u, float v, int w, int h, float[] mask)
        {
            float x = u * w - 0.5f, y = v * h - 0.5f;
            int x0 = Mathf.Clamp(Mathf.FloorToInt(x), 0, w - 1), y0 = Mathf.Clamp(Mathf.FloorToInt(y), 0, h - 1);
            int x1 = Mathf.Min(x0 + 1, w - 1), y1 = Mathf.Min(y0 + 1, h - 1);
            float fx = Mathf.Clamp01(x - x0), fy = Mathf.Clamp01(y - y0);
            return Mathf.Lerp(Mathf.Lerp(mask[y0 * w + x0], mask[y0 * w + x1], fx),
                              Mathf.Lerp(mask[y1 * w + x0], mask[y1 * w + x1], fx), fy);
        }

        internal static Texture2D Readable(Texture source) => Read(source, new Rect(0, 0, source.width, source.height), false);

        /// <summary>
        /// Blits the whole source into a temporary sRGB render texture of the source's size and
        /// reads the rectangle, in source pixels, into a new readable RGBA32 texture. The previous
        /// active render texture is restored and the temporary released; the caller owns the result
        /// and must apply it.
        /// </summary>
        private static Texture2D Read(Texture source, Rect rect, bool mipmaps)
        {
            var temp = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var previous = RenderTexture.active;
            Graphics.Blit(source, temp);
            RenderTexture.active = temp;
            var texture = new Texture2D((int)rect.width, (int)rect.height, TextureFormat.RGBA32, mipmaps);
            texture.ReadPixels(rect, 0, 0);
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(temp);
            return texture;
        }
    }
}
