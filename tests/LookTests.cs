/*
 * Checks the look the portals get at start-up and how it behaves once placed: frame textures and
 * icons repainted in each tier's hue, reshaped ring meshes with added child parts, decorations,
 * particle and light colours, the frost painter alone on a test quad, and the fade-in, colour
 * shift, lightning and tar glow of placed portals as frames pass. Prefabs are found with
 * Host.Prefab and their ring with Host.Ring. Placed portals come in pairs under one tag so they
 * connect, with a lone one under another tag as the unconnected case. A child start without a
 * graphics device checks that only the logic is built then.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace BrasaVo.ProgressivePortals.Tests
{
    /// Jobs 3 and 10: the portals' look, built with a graphics device, and their glows at runtime.
    public class LookTests
    {
        public LookTests() => Host.Start();

        /// <summary>
        /// Tier prefabs are named with this prefix and a level word, as in BrasaVo_portal_black.
        /// </summary>
        private static GameObject Portal(string level) => Host.Prefab("BrasaVo_portal_" + level);

        /// <summary>
        /// RGBToHSV gives hue in 0..1; the tests compare in degrees, so 0.5 becomes 180.
        /// </summary>
        private static float Hue(Color c)
        {
            Color.RGBToHSV(c, out var hue, out _, out _);
            return hue * 360f;
        }

        [Fact]
        public void FramesAreRepaintedCopiesInTheirTiersHue()
        {
            var wooden = Host.Ring(Host.Prefab(PortalPrefabs.SourcePrefab)).GetComponent<MeshRenderer>().sharedMaterial;
            foreach (var tier in Tiers.All)
            {
                // Each call must give a new material with a texture of its own, so the wooden
                // portal's material and texture stay as they were.
                var frame = Repaint.Frame(wooden, tier);
                Assert.NotSame(wooden, frame);
                Assert.NotSame(wooden.mainTexture, frame.mainTexture);
                // Every pixel must lie within 8 degrees of the tier's frame hue.
                Assert.All(Host.Pixels(frame.mainTexture), c => Assert.InRange(Hue(c), tier.FrameHue - 8f, tier.FrameHue + 8f));
            }
            // The black portal keeps its repainted frame: no bark and no carving replace it.
            Assert.Same(Repaint.Frame(wooden, Tiers.ByPrefab("BrasaVo_portal_black")),
                        Host.Ring(Portal("black")).GetComponent<MeshRenderer>().sharedMaterial);
        }

        [Fact]
        public void RingsAreReshapedWithTheirIceTarAndSap()
        {
            // A larger vertex count than the wooden ring's is taken as the sign that each ring was
            // reshaped.
            int wooden = Host.Ring(Host.Prefab(PortalPrefabs.SourcePrefab)).GetComponent<MeshFilter>().sharedMesh.vertexCount;
            foreach (var tier in Tiers.All)
                Assert.True(Host.Ring(Host.Prefab(tier.Prefab)).GetComponent<MeshFilter>().sharedMesh.vertexCount > wooden, tier.Prefab);

            Assert.NotNull(Host.Ring(Portal("frozen")).Find("BrasaVo_ice"));
            var ring = Host.Ring(Portal("black"));
            // The tar coat's GlowWith points at the ring's own renderer, so the tar can take its
            // glow from the frame.
            Assert.Same(ring.GetComponent<MeshRenderer>(), ring.Find("BrasaVo_tar").GetComponent<GlowWith>().m_frame);
            // Tar drops fall from the drip ends, just under them.
            var drips = ring.Find("BrasaVo_tar_drips").GetComponent<MeshFilter>().sharedMesh.vertices;
            // Only direct children of the ring are looked at, as enumerating a Transform gives its
            // children.
            var emitters = ring.Cast<Transform>().Where(t => t.name == "BrasaVo_falling_tar").ToList();
            Assert.Equal(2, emitters.Count);
            // Each of the two emitters must sit within 0.03 of some drip vertex; vertex and
            // emitter positions are compared directly as points in one space.
            Assert.All(emitters, e => Assert.InRange(drips.Min(v => Vector3.Distance(v, e.localPosition)), 0f, 0.03f));
            Assert.NotNull(Host.Ring(Portal("yggdrasil")).Find("BrasaVo_sap"));
            Assert.Null(Host.Ring(Portal("bone")).Find("BrasaVo_ice"));
        }

        [Fact]
        public void DecorationsStandRoundTheRings()
        {
            foreach (var tier in Tiers.All)
                Assert.NotNull(Host.Prefab(tier.Prefab).transform.Find("New/BrasaVo_decoration_" + tier.Material));
            Assert.Equal(3, Portal("bone").transform.Find("New/BrasaVo_decoration_TrophySkeleton").childCount);
            Assert.Equal(1, Portal("yggdrasil").transform.Find("New/BrasaVo_decoration_YggaShoot_small1").childCount);

            var elder = Portal("elder").transform.Find("New");
            var tier5 = Tiers.ByPrefab("BrasaVo_portal_elder");
            var seeds = elder.Find("BrasaVo_decoration_AncientSeed").GetComponentsInChildren<MeshRenderer>(true);
            Assert.Equal(6, seeds.Length);
            // Every one of the six seed renderers, inactive ones included, glows at 1.6 times the
            // tier's glow colour.
            Assert.All(seeds, s => Assert.Equal(tier5.Glow * 1.6f, s.sharedMaterial.GetColor("_EmissionColor")));
            var children = elder.Find("BrasaVo_decoration_AncientSeed").Cast<Transform>().Select(t => t.name).ToList();
            // One sparkle and one light per seed, so six of each.
            Assert.Equal(6, children.Count(n => n == "BrasaVo_seed_sparkle"));
            Assert.Equal(6, children.Count(n => n == "BrasaVo_seed_light"));
            Assert.NotNull(elder.Find("BrasaVo_vines"));
            Assert.Equal(4, elder.Find("BrasaVo_greydwarf_heads").childCount);
            Assert.NotNull(elder.Find("BrasaVo_elder_head/head"));
        }

        [Fact]
        public void TheWorldTreePortalHasGlowingMarksAndItsOwnLights()
        {
            var portal = Portal("yggdrasil");
            var marks = Host.Ring(portal).Find("BrasaVo_marks");
            Assert.NotNull(marks.GetComponent<RuneGlow>());
            // The marks use an additive particle shader, so they add light over the ring instead
            // of covering it.
            Assert.Equal("Legacy Shaders/Particles/Additive", marks.GetComponent<MeshRenderer>().sharedMaterial.shader.name);
            // The colour shift starts from the tier's glow; the black portal gets no shift at all.
            Assert.Equal(Tiers.ByPrefab(portal.name).Glow, portal.GetComponent<ColorShift>().m_from);
            Assert.NotNull(portal.GetComponent<Lightning>());
            Assert.Null(Portal("black").GetComponent<ColorShift>());
        }

        [Fact]
        public void IconsAndEffectsTakeTheTiersColours()
        {
            var wooden = Host.Prefab(PortalPrefabs.SourcePrefab);
            var tier = Tiers.ByPrefab("BrasaVo_portal_black");
            var portal = Portal("black");
            var icon = portal.GetComponent<Piece>().m_icon;
            Assert.NotSame(wooden.GetComponent<Piece>().m_icon, icon);
            // Fully transparent pixels are left out, so only the visible icon must fall within 0
            // to 40 degrees of hue.
            Assert.All(Host.Pixels(icon.texture).Where(c => c.a > 0f), c => Assert.InRange(Hue(c), 0f, 40f));

            var standing = portal.transform.Find("New/standing_effect");
            var start = standing.GetComponent<ParticleSystem>().main.startColor;
            // Particles start between the tier's deep glow and its glow.
            Assert.Equal((tier.GlowDeep, tier.Glow), (start.colorMin, start.colorMax));
            Assert.Equal(tier.Glow, standing.GetComponentInChildren<Light>(true).color);
            // The wooden portal's light keeps its colour, so the tier's effect is a copy and not
            // the shared object.
            Assert.NotEqual(tier.Glow, wooden.transform.Find("New/standing_effect").GetComponentInChildren<Light>(true).color);

            var world = portal.GetComponent<TeleportWorld>();
            Assert.Equal(tier.Glow, world.m_target_found.GetComponentInChildren<Light>(true).color);
            var woodEffects = wooden.GetComponent<TeleportWorld>().m_connected.m_effectPrefabs;
            var effects = world.m_connected.m_effectPrefabs;
            // The first connected effect is a copy named after the portal's prefab and coloured
            // like the standing effect; the wooden portal keeps the game's own effect, and the
            // second entry stays shared.
            Assert.Equal("vfx_portal_connected_BrasaVo_portal_black", effects[0].m_prefab.name);
            Assert.Equal((tier.GlowDeep, tier.Glow), (effects[0].m_prefab.GetComponent<ParticleSystem>().main.startColor.colorMin,
                                                     effects[0].m_prefab.GetComponent<ParticleSystem>().main.startColor.colorMax));
            Assert.Equal("vfx_portal_connected", woodEffects[0].m_prefab.name);
            Assert.Same(woodEffects[1].m_prefab, effects[1].m_prefab);
        }

        [Fact]
        public void FrostGoesWhereItsWeightIsHigh()
        {
            var quad = new GameObject("quad");
            // A unit quad in x and y whose UVs equal its positions, so a vertex's height is also
            // its v coordinate.
            var mesh = new Mesh
            {
                vertices = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(1, 1, 0) },
                uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) },
                triangles = new[] { 0, 2, 1, 2, 3, 1 },
            };
            mesh.RecalculateNormals();
            // A shader with just a colour and a main texture, enough for the frost painter to read
            // the ice colour and the wood texture.
            var shader = new Shader("frost test", ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture));
            var wood = new Texture2D(16, 16);
            wood.SetPixels(Enumerable.Repeat(new Color(0.4f, 0.25f, 0.1f), 256).ToArray());
            // Made non-readable as in the game, so reads from scripts throw and FrostPaint must
            // reach the pixels through a render target.
            wood.Apply(false, true);
            var renderer = quad.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = new Material(shader) { mainTexture = wood };
            var ice = new Material(shader) { color = new Color(0.7f, 0.9f, 1f) };

            // With no ice material nothing is painted and the renderer keeps its texture, even at
            // full weight everywhere.
            FrostPaint.Apply(renderer, mesh, null, (p, n) => 1f);
            Assert.Same(wood, renderer.sharedMaterial.mainTexture);

            // Weight equals height: the bottom row stays wood, with blue 0.1, under 0.15, and the
            // top row, from pixel 15 * 16 = 240, takes the ice blue of 1, over 0.85.
            FrostPaint.Apply(renderer, mesh, ice, (p, n) => p.y);
            var pixels = Host.Pixels(renderer.sharedMaterial.mainTexture);
            Assert.True(pixels[0].b < 0.15f, pixels[0].ToString());
            Assert.True(pixels[15 * 16].b > 0.85f, pixels[15 * 16].ToString());
        }

        [Fact]
        public void APlacedWorldTreePortalFadesUpShiftsItsColourAndItsMarksFollow()
        {
            var tier = Tiers.ByPrefab("BrasaVo_portal_yggdrasil");
            var lonely = Host.Place(tier.Prefab, "look alone");
            var a = Host.Place(tier.Prefab, "look pair");
            Host.Place(tier.Prefab, "look pair");
            // Two seconds are enough for the pair to connect and fade fully in; the lone portal
            // stays at alpha 0.
            Host.Frames(2f);
            Assert.Equal(1f, Host.Alpha(a));
            Assert.Equal(0f, Host.Alpha(lonely));

            var shift = a.GetComponent<ColorShift>();
            var tint = Host.Ring(a.gameObject).Find("BrasaVo_marks").GetComponent<MeshRenderer>().sharedMaterial;
            float nearFrom = float.MaxValue, nearTo = float.MaxValue;
            // 120 steps of 0.1 s give 12 s, enough for the shift to reach both ends.
            for (int frame = 0; frame < 120; frame++)
            {
                Host.Frames(0.1f);
                // The marks' tint follows the portal's found colour at 0.9 every frame.
                Assert.Equal(a.m_colorTargetfound * 0.9f, tint.GetColor("_TintColor"));
                // The found colour must come within 0.05 of both ends of the shift, each scaled by
                // the tier's glow strength.
                nearFrom = Mathf.Min(nearFrom, Distance(a.m_colorTargetfound, shift.m_from * tier.GlowStrength));
                nearTo = Mathf.Min(nearTo, Distance(a.m_colorTargetfound, shift.m_to * tier.GlowStrength));
            }
            Assert.True(nearFrom < 0.05f && nearTo < 0.05f, $"{nearFrom} {nearTo}");
        }

        /// <summary>
        /// Euclidean distance over the four channels r, g, b and a.
        /// </summary>
        private static float Distance(Color a, Color b) => ((Vector4)a - (Vector4)b).magnitude;

        [Fact]
        public void LightningFlashesOnlyWhileTheColourIsUp()
        {
            const string World = "BrasaVo_portal_yggdrasil";
            var lonely = Host.Place(World, "lightning alone");
            var lit = Host.Place(World, "lightning pair");
            Host.Place(World, "lightning pair");
            // The brightest light under the portal, inactive ones included, so a flash shows as a
            // rise above its own light.
            float Brightest(TeleportWorld portal) => portal.GetComponentsInChildren<Light>(true).Max(l => l.intensity);
            float own = Brightest(lit);
            float litPeak = 0f, lonelyPeak = 0f;
            bool wentBack = false;
            // 300 steps of 0.05 s give 15 s; wentBack records a return to the portal's own
            // brightness after a flash.
            for (int frame = 0; frame < 300; frame++)
            {
                PlayerLoop.Step(0.05f);
                wentBack |= litPeak > own && Brightest(lit) == own;
                litPeak = Mathf.Max(litPeak, Brightest(lit));
                lonelyPeak = Mathf.Max(lonelyPeak, Brightest(lonely));
            }
            Assert.True(litPeak > own && wentBack, $"{litPeak} {own}");
            // The lone portal never gets a colour up, so its lights never rise above their own
            // brightness.
            Assert.Equal(own, lonelyPeak);
        }

        [Fact]
        public void TheBlackPortalsTarCoatGlowsWithItsFrame()
        {
            var a = Host.Place("BrasaVo_portal_black", "tar pair");
            Host.Place("BrasaVo_portal_black", "tar pair");
            Host.Frames(2f);
            var ring = Host.Ring(a.gameObject);
            var glow = ring.GetComponent<MeshRenderer>().sharedMaterial.GetColor("_EmissionColor");
            // The ring's emission equals the portal's found colour, and the tar coat carries that
            // same emission.
            Assert.Equal(a.m_colorTargetfound, glow);
            Assert.Equal(glow, ring.Find("BrasaVo_tar").GetComponent<MeshRenderer>().sharedMaterial.GetColor("_EmissionColor"));
        }

        [Fact]
        public void AStartWithoutAGraphicsDeviceBuildsOnlyTheLogic() =>
            Child.Run(nameof(NoGraphics), Child.NewFolder(), "-nographics");

        private static void NoGraphics()
        {
            Host.Start();
            // The child start with -nographics must have no graphics device.
            Assert.Equal(GraphicsDeviceType.Null, SystemInfo.graphicsDeviceType);
            var wooden = Host.Prefab(PortalPrefabs.SourcePrefab);
            foreach (var tier in Tiers.All)
            {
                var portal = Host.Prefab(tier.Prefab);
                Assert.Equal(3, portal.GetComponent<Piece>().m_resources.Length);
                Assert.False(portal.GetComponent<TeleportWorld>().m_allowAllItems);
                // Without a device the portal shares the wooden portal's ring mesh, ring material
                // and icon instead of copies.
                Assert.Same(Host.Ring(wooden).GetComponent<MeshFilter>().sharedMesh, Host.Ring(portal).GetComponent<MeshFilter>().sharedMesh);
                Assert.Same(Host.Ring(wooden).GetComponent<MeshRenderer>().sharedMaterial, Host.Ring(portal).GetComponent<MeshRenderer>().sharedMaterial);
                Assert.Same(wooden.GetComponent<Piece>().m_icon, portal.GetComponent<Piece>().m_icon);
                // The portal's own transform is left out, since its name starts with BrasaVo_ too;
                // no added part may exist below it.
                Assert.DoesNotContain(portal.GetComponentsInChildren<Transform>(true), t => t != portal.transform && t.name.StartsWith("BrasaVo_"));
                Assert.Null(portal.GetComponent<ColorShift>());
            }
        }
    }
}
