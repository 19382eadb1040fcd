using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BrasaVo.ProgressivePortals
{
    /// <summary>
    /// Reshapes the vanilla portal frame per tier: its outer rim is flattened onto the ring's
    /// contour, branches grow from it, and higher tiers add an ice, tar or sap coating.
    /// <see cref="Surface"/> keeps the reshaped frame so decorations can be placed onto it.
    /// </summary>
    public static class Reshape
    {
        /// <summary>Radial depth of the frame beyond the ring's inner contour.</summary>
        const float BeamDepth = 0.4f;

        /// <summary>
        /// The ring's local centre – every angle in this file is taken about this point rather
        /// than about the frame's own (0, 0).
        /// </summary>
        static readonly Vector2 Centre = new Vector2(0f, 1.45f);

        /// <summary>The depth plane the flattened rim and the branches are brought to.</summary>
        const float BeamZ = 0.03f;

        /// <summary>The reshaped surface keyed by prefab name.</summary>
        static readonly Dictionary<string, Surface> Surfaces = new();

        public static void Apply(GameObject prefab, Tier tier, Func<string, GameObject> find)
        {
            MeshFilter frame = prefab.transform.Find("New/small_portal")?.GetComponent<MeshFilter>();
            // Vertices, UVs and triangles are read from this mesh below, so an unreadable mesh (or
            // a missing frame) leaves the prefab untouched.
            if (frame == null || frame.sharedMesh == null || !frame.sharedMesh.isReadable) return;

            Mesh source = frame.sharedMesh;
            Ring ring = new Ring(source.vertices);
            // Seeding from the tier makes the branch and coating layout come out the same every
            // time a tier is built. Each tier gets its own layout.
            System.Random random = new System.Random(tier.Level * 7919);
            MeshBuilder wood = new MeshBuilder();

            wood.AddFlattened(source, ring);
            // The Yggdrasil tier reuses the level-5 joint shape. Levels without a case in Join
            // leave the joint as it is.
            wood.Join(tier.Yggdrasil ? 5 : tier.Level);

            Transform frameRoot = frame.transform;
            // The surface is taken from the flattened, joined frame before any branches are added.
            // Decorations and coating probes therefore land on the rim, never on a branch.
            Surface surface = new Surface(wood.ToMesh("ring"),
                Matrix4x4.TRS(frameRoot.localPosition, frameRoot.localRotation, frameRoot.localScale));
            // A later Apply for the same prefab name replaces the stored surface.
            Surfaces[tier.Prefab] = surface;

            // The UV strip is sampled from the untouched source mesh, so branch texturing follows
            // the original wood regardless of the flattening.
            Branches(wood, ring, tier, random, WoodStrip(source, ring));

            Mesh mesh = wood.ToMesh(source.name + "_" + tier.Prefab);
            // The new mesh replaces the shared mesh, so every instance of this prefab shows the
            // reshaped frame.
            frame.sharedMesh = mesh;

            // ── Tier coatings, attached to the frame ─────────────────────────────────────
            if (tier.Level == 2)
            {
                // Falls back to the second prefab's material when the first is missing or has no
                // renderer material. With neither, the tier gets no ice.
                Material icicle = Material(find("caverock_ice_stalagtite")) ?? Material(find("Ice_ship_7"));
                if (icicle != null) Ice(frameRoot, wood, surface, ring, icicle, random);
            }
            else if (tier.Yggdrasil)
            {
                Material sap = Material(find("Sap"));
                if (sap != null) Sap(frameRoot, surface, ring, sap, random);
            }
            else if (tier.Level == 3)
            {
                GameObject tarItem = find("Tar");
                Material tar = Material(tarItem);
                if (tar != null) Tar(frameRoot, wood, surface, ring, tar, random, tarItem);
            }
        }

        /// <summary>
        /// Vines along the reshaped frame: each seed takes its direction from the nearest
        /// surface point and grows two arcs around it, whose ends are pulled onto the surface.
        /// The frame's material is copied and tinted green without emission.
        /// </summary>
        public static void Vines(GameObject prefab, Tier tier, List<(Vector3 seed, float reach)> seeds)
        {
            // Vines need the surface stored by Apply for this tier, so Apply must run first.
            // Without it nothing is added.
            Surface surface = SurfaceOf(tier);
            Transform holder = prefab.transform.Find("New");
            MeshRenderer frame = prefab.transform.Find("New/small_portal")?.GetComponent<MeshRenderer>();
            if (surface == null || holder == null || frame == null || seeds.Count == 0) return;

            MeshBuilder vines = new MeshBuilder();
            System.Random random = new System.Random(tier.Level * 31);

            foreach ((Vector3 seed, float reach) in seeds)
            {
                // With no usable triangle the vine falls back to growing as if the surface were
                // below.
                Vector3 normal = surface.Closest(seed, out Vector3 sprung, out Vector3 faceNormal) ? seed - sprung : Vector3.up;
                // A seed lying on the surface gives no offset direction, so the triangle's own
                // normal is used instead.
                if (normal.sqrMagnitude < 1e-4f) normal = faceNormal;
                normal.Normalize();
                Vector3 tip = Vector3.Cross(normal, Vector3.forward);
                // When the normal runs along the z axis, the cross product with forward vanishes,
                // so the up axis is used to find a sideways direction.
                if (tip.sqrMagnitude < 1e-3f) tip = Vector3.Cross(normal, Vector3.up);
                tip.Normalize();

                foreach (float tilt in new[] { 35f, -40f })
                {
                    // The two arcs leave at roughly 35–55° and -40 to -20° about the normal, so
                    // they cross rather than overlap.
                    Vector3 direction = Quaternion.AngleAxis(tilt + (float)random.NextDouble() * 20f, normal) * tip;
                    List<Vector3> centres = new List<Vector3>();
                    List<float> radii = new List<float>();
                    const int Steps = 9;
                    for (int step = 0; step <= Steps; step++)
                    {
                        // Each arc sweeps from -110° to 110° around the seed. At 0° the point lies
                        // straight out along the normal.
                        float angle = Mathf.Lerp(-110f, 110f, step / (float)Steps) * Mathf.Deg2Rad;
                        // The end points reach a quarter further than the middle, so pulling them
                        // 80% of the way onto the surface plants them in it.
                        float extent = reach * (step is 0 or Steps ? 1.25f : 1.04f);
                        Vector3 point = seed + (direction * Mathf.Sin(angle) + normal * Mathf.Cos(angle)) * extent;

                        // The end points are pulled most of the way onto the surface.
                        if ((step == 0 || step == Steps) && surface.Closest(point, out Vector3 land, out _))
                            point = Vector3.Lerp(point, land, 0.8f);

                        centres.Add(point);
                        // Thickest (0.042) at the middle of the arc, thinning to 0.03 at both
                        // ends. For example, step 0 gives |0 - 0.5| * 2 = 1, so the radius there
                        // is the second bound.
                        radii.Add(Mathf.Lerp(0.042f, 0.03f, Mathf.Abs(step / (float)Steps - 0.5f) * 2f));
                    }
                    vines.AddTube(centres, radii, 5,
                        from: new Vector2(0.1f, 0.1f), to: new Vector2(0.15f, 0.9f), flat: false);
                }
            }

            // The frame's material is copied so the tint does not change the frame itself.
            Material living = new Material(frame.sharedMaterial) { name = "BrasaVo_portal_vine" };
            living.color = new Color(0.55f, 0.7f, 0.32f);
            if (living.HasProperty("_EmissionColor")) living.SetColor("_EmissionColor", Color.black);
            Attach(holder, "BrasaVo_vines", vines.ToMesh("BrasaVo_portal_vines"), living, UnityEngine.Rendering.ShadowCastingMode.On);
        }

        /// <summary>The surface the portal was reshaped to (keyed by prefab name), or null.</summary>
        public static Surface SurfaceOf(Tier tier) => Surfaces.TryGetValue(tier.Prefab, out Surface found) ? found : null;

        /// <summary>How strongly a point lies in the joint at the top middle of the frame.</summary>
        static float AtJoin(Vector3 p) => Smooth(2.35f, 2.9f, p.y) * Smooth(1f, 0.25f, Mathf.Abs(p.x));

        // ── Materials and mesh helpers ──────────────────────────────────────────────

        static Material Material(GameObject prefab) => prefab == null ? null
            : prefab.GetComponentsInChildren<MeshRenderer>(true).Select(r => r.sharedMaterial).FirstOrDefault(m => m != null);

        /// <summary>Flattened position, measured about the ring's real centre.</summary>
        static Vector2 Flat(Vector3 p) => new Vector2(p.x, p.y) - Centre;

        static float Angle(Vector2 d)
        {
            float angle = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
            // Angles are kept in [0, 360), which the ring's bins rely on.
            return angle < 0f ? angle + 360f : angle;
        }

        static Vector3 Outward(float angle) =>
            new Vector3(Mathf.Cos(angle * Mathf.Deg2Rad), Mathf.Sin(angle * Mathf.Deg2Rad), 0f);

        /// <summary>
        /// The UV strip the branches use: from the source UV nearest the rim at 150° to the one
        /// nearest the rim at 120°.
        /// </summary>
        static (Vector2 from, Vector2 to) WoodStrip(Mesh source, Ring ring)
        {
            Vector3[] v = source.vertices;
            Vector2[] uv = source.uv;
            // A brute-force nearest vertex, so the cost grows with vertex count times the two
            // anchors.
            int Anchor(Vector3 p) => Enumerable.Range(0, v.Length).OrderBy(i => (v[i] - p).sqrMagnitude).First();
            return (uv[Anchor(ring.At(150f, 0.9f, BeamZ))], uv[Anchor(ring.At(120f, 0.9f, BeamZ))]);
        }

        // ── The living frame ────────────────────────────────────────────────────────

        /// <summary>
        /// The branch layout per tier: each shoot leaves the ring at its angle, bends and droops
        /// over four steps and tapers to a point.
        /// </summary>
        static void Branches(MeshBuilder wood, Ring ring, Tier tier, System.Random random,
            (Vector2 from, Vector2 to) strip)
        {
            List<Shoot> shoots = new List<Shoot>();

            if (tier.Yggdrasil)
            {
                // Angles below 0° or above 180° sit in the lower half of the ring. The two leans
                // send each shoot forward or back out of the frame's plane.
                foreach (float angle in new[] { -42f, -58f, 222f, 238f })
                    foreach (float lean in new[] { -0.8f, 0.8f })
                        shoots.Add(new Shoot { Angle = angle + Between(-4f, 4f, random), Length = Between(0.7f, 1.05f, random), Width = Between(0.15f, 0.21f, random),
                            Tilt = Between(-10f, 10f, random), Lean = lean + Between(-0.2f, 0.2f, random), Bend = Between(-15f, 15f, random), Droop = Between(0.35f, 0.6f, random) });
                // These two mirrored shoots are fixed, not random, so the top of the Yggdrasil
                // frame is the same every build.
                shoots.Add(new Shoot { Angle = 72f, Length = 0.95f, Width = 0.13f, Tilt = 78f, Lean = -0.18f, Bend = -12f });
                shoots.Add(new Shoot { Angle = 108f, Length = 0.95f, Width = 0.13f, Tilt = -78f, Lean = 0.18f, Bend = 12f });
                foreach (float angle in new[] { 28f, 152f, 4f })
                    shoots.Add(new Shoot { Angle = angle + Between(-5f, 5f, random), Length = Between(0.25f, 0.4f, random), Width = Between(0.12f, 0.16f, random),
                        Tilt = Between(-25f, 25f, random), Lean = Between(-0.3f, 0.3f, random), Bend = Between(-30f, 30f, random) });
            }
            else switch (tier.Level)
            {
                case 1:
                    foreach (float angle in new[] { 12f, 47f, 71f, 118f, 151f, 172f, 205f, 333f })
                        shoots.Add(new Shoot { Angle = angle + Between(-6f, 6f, random), Length = Between(0.4f, 0.72f, random), Width = Between(0.19f, 0.26f, random),
                            Tilt = Between(-35f, 35f, random), Lean = Between(-0.3f, 0.3f, random), Bend = Between(-50f, 50f, random) });
                    break;
                case 2:
                    shoots.Add(new Shoot { Angle = 28f, Length = 0.34f, Width = 0.22f, Tilt = 15f, Bend = 10f });
                    shoots.Add(new Shoot { Angle = 163f, Length = 0.28f, Width = 0.2f, Tilt = -20f, Bend = -8f });
                    break;
                case 3:
                    foreach (float angle in new[] { 22f, 58f, 141f, 174f })
                        shoots.Add(new Shoot { Angle = angle + Between(-5f, 5f, random), Length = Between(0.35f, 0.55f, random), Width = Between(0.2f, 0.26f, random),
                            Tilt = Between(-10f, 10f, random), Droop = Between(0.4f, 0.8f, random) });
                    break;
                case 5:
                    foreach (float angle in new[] { -40f, -56f, 220f, 236f })
                        foreach (float lean in new[] { -0.7f, 0.7f })
                            shoots.Add(new Shoot { Angle = angle + Between(-5f, 5f, random), Length = Between(0.6f, 0.95f, random), Width = Between(0.16f, 0.22f, random),
                                Tilt = Between(-12f, 12f, random), Lean = lean + Between(-0.2f, 0.2f, random), Bend = Between(-20f, 20f, random), Droop = Between(0.4f, 0.65f, random) });
                    foreach (float angle in new[] { 20f, 160f })
                        shoots.Add(new Shoot { Angle = angle + Between(-4f, 4f, random), Length = Between(0.55f, 0.7f, random), Width = Between(0.18f, 0.23f, random),
                            Tilt = (angle < 90f ? -1f : 1f) * Between(15f, 30f, random), Lean = Between(-0.2f, 0.2f, random), Bend = Between(-40f, 40f, random) });
                    foreach (float angle in new[] { 62f, 118f })
                        shoots.Add(new Shoot { Angle = angle, Length = 0.85f, Width = 0.16f, Tilt = (angle < 90f ? 1f : -1f) * 22f, Lean = -0.1f,
                            Bend = (angle < 90f ? -1f : 1f) * 35f });
                    break;
            }

            foreach (Shoot shoot in shoots)
            {
                Vector3 outward = Outward(shoot.Angle);
                // The tangent of the ring at this angle, used as the bend axis's second vector.
                Vector3 along = new Vector3(-outward.y, outward.x, 0f);

                Vector3 direction = (Quaternion.AngleAxis(shoot.Tilt, Vector3.forward) * outward + Vector3.forward * shoot.Lean).normalized;
                // Shoots start halfway into the beam's depth, so their roots sit inside the wood.
                Vector3 at = ring.At(shoot.Angle, 0.55f, BeamZ);

                // The first centre is set 0.12 back along the direction, so the thick base is
                // buried in the frame rather than showing an open end.
                List<Vector3> centres = new List<Vector3> { at - direction * 0.12f };
                List<float> radii = new List<float> { shoot.Width };

                const int Steps = 4;
                for (int step = 1; step <= Steps; step++)
                {
                    float t = step / (float)Steps;
                    // Bending about the axis across the direction and the ring tangent keeps each
                    // bend in the shoot's own plane. Bend is spread evenly over the four steps.
                    direction = Quaternion.AngleAxis(shoot.Bend / Steps, Vector3.Cross(direction, along).normalized) * direction;
                    // Droop is added after the bend at every step, so it accumulates and the tip
                    // hangs lowest.
                    direction = (direction + Vector3.down * shoot.Droop * 0.35f).normalized;
                    at += direction * (shoot.Length / Steps);
                    centres.Add(at);
                    // The taper follows t^1.3, ending at 0.01. For example, at width 0.2 and step
                    // 2, t = 0.5 gives about 0.2 - 0.19 * 0.41 ≈ 0.12.
                    radii.Add(Mathf.Lerp(shoot.Width, 0.01f, Mathf.Pow(t, 1.3f)));
                }

                wood.AddTube(centres, radii, sides: 5, from: strip.from, to: strip.to, flat: true);
            }
        }

        // ── The icicles ─────────────────────────────────────────────────────────────

        /// <summary>
        /// The growth weight of the ice coating: upward faces high on the frame, a noisy band up
        /// the sides, a noisy band near the ground, plus the top joint.
        /// </summary>
        public static float FrostWeight(Vector3 p, Vector3 n)
        {
            // Only faces pointing mostly up and lying above 1.1 m get the roof frost. Noise breaks
            // it into patches.
            float roof = Smooth(0.25f, 0.75f, n.y) * Smooth(1.1f, 2f, p.y) * Smooth(0.28f, 0.68f, Noise(p, 4.5f));
            float feather = Smooth(0.55f, 0.75f, Mathf.PerlinNoise(p.x * 6f + p.z * 3f + 5f, p.y * 0.7f))
                * Smooth(0.5f, 1.9f, p.y) * 0.8f;
            // The floor band's height is wobbled by noise, so its upper edge (around 0.6 m) is
            // ragged.
            float floor = Smooth(0.6f, 0f, p.y + (Noise(p, 6f) - 0.5f) * 0.5f) * Smooth(0.3f, 0.62f, Noise(p * 1.7f, 7f));
            // The joint term can add up to 2.2, so the top joint is always heavily frosted.
            return Mathf.Max(roof, Mathf.Max(feather, floor)) + AtJoin(p) * 2.2f;
        }

        /// <summary>
        /// Ice: a frost crust over the wood, icicles hanging under the arch, spikes on its top,
        /// a short fringe at the sides, two mounds with spikes on the ground and loose chips.
        /// </summary>
        static void Ice(Transform parent, MeshBuilder wood, Surface surface, Ring ring, Material material, System.Random random)
        {
            MeshBuilder frost = new MeshBuilder();

            // Only weights above 0.55 lift the crust. For example, a weight of 1 gives (1 - 0.55)
            // * 1.6 = 0.72, times the 0.045 thickness.
            frost.AddCrust(wood, (p, n) => Mathf.Max(0f, FrostWeight(p, n) - 0.55f) * 1.6f, thickness: 0.045f);

            // Icicles under the arch, denser and longer towards the top.
            for (float angle = 40f + Between(0f, 6f, random); angle < 140f;
                angle += Mathf.Lerp(Between(3.5f, 12f, random), Between(2.5f, 6f, random), Mathf.Sin(angle * Mathf.Deg2Rad) - 0.6f))
            {
                // Random skips leave irregular gaps between icicles.
                if (random.NextDouble() < 0.12) continue;
                float pitch = Mathf.Sin(angle * Mathf.Deg2Rad);   // 1 over the top, 0 at the sides
                // Length scales with pitch squared, so side icicles stay near the 0.12 minimum and
                // top ones reach up to 0.77.
                float length = 0.12f + Mathf.Pow((float)random.NextDouble(), 1.6f) * 0.65f * pitch * pitch;
                Vector3 face = ring.At(angle, depth: Between(0.15f, 0.5f, random), z: BeamZ + Between(-0.14f, 0.18f, random));
                // No icicle is placed where the upward ray finds no frame within reach.
                if (!surface.Underside(face, out Vector3 floor)) continue;
                // The icicle starts 5 cm inside the underside and is lengthened by the same
                // amount, so its visible length stays as computed.
                Spike(frost, floor + Vector3.up * 0.05f,
                    Vector3.down + new Vector3(Between(-0.1f, 0.1f, random), 0f, Between(-0.1f, 0.1f, random)),
                    length + 0.05f, width: 0.035f + length * 0.14f);
            }

            // Spikes rising from the top of the arch.
            for (int i = random.Next(4, 7); i > 0; i--)
            {
                float angle = Between(55f, 125f, random);
                float scale = 0.12f + Mathf.Pow((float)random.NextDouble(), 1.4f) * 0.38f;
                if (!surface.Topside(ring.At(angle, Between(0.3f, 0.7f, random), BeamZ + Between(-0.12f, 0.15f, random)), out Vector3 roof)) continue;
                Spike(frost, roof + Vector3.down * 0.06f,
                    Vector3.up + new Vector3(Between(-0.3f, 0.3f, random), 0f, Between(-0.25f, 0.25f, random)),
                    scale + 0.06f, width: scale * 0.2f + 0.04f);
            }

            // A short fringe at the sides of the arch.
            foreach (float angle in new[] { Between(18f, 30f, random), Between(34f, 44f, random), Between(136f, 146f, random), Between(150f, 162f, random) })
            {
                float length = Between(0.08f, 0.25f, random);
                if (surface.Underside(ring.At(angle, 0.85f, BeamZ + Between(-0.1f, 0.1f, random)), out Vector3 underside))
                    Spike(frost, underside + Vector3.up * 0.04f, Vector3.down,
                        length + 0.04f, width: 0.025f + length * 0.13f);
            }

            // A mound with rising spikes on the ground either side.
            foreach (float side in new[] { -1.55f, 1.6f })
            {
                // The mounds sit at y 0, about 1.55–1.6 m either side of the frame's middle.
                Mound(frost, new Vector3(side + Between(-0.1f, 0.1f, random), 0f,
                    BeamZ + Between(-0.1f, 0.1f, random)), radius: Between(0.45f, 0.6f, random), height: Between(0.06f, 0.1f, random), random: random);
                for (int drift = random.Next(7, 12); drift > 0; drift--)
                {
                    float length = 0.12f + Mathf.Pow((float)random.NextDouble(), 1.3f) * 0.65f;
                    // Ground spikes start 4 cm below ground level, so their bases are hidden.
                    Spike(frost, new Vector3(side + Between(-0.55f, 0.55f, random), -0.04f, BeamZ + Between(-0.45f, 0.45f, random)),
                        Vector3.up + new Vector3(Between(-0.25f, 0.25f, random), 0f, Between(-0.25f, 0.25f, random)),
                        length, width: 0.05f + length * 0.22f);
                }
            }

            // Scattered chips on the ground in front of and behind the frame.
            for (int i = random.Next(3, 6); i > 0; i--)
            {
                float length = Between(0.08f, 0.3f, random);
                Spike(frost, new Vector3(Between(-0.9f, 0.9f, random), -0.04f, BeamZ + (random.NextDouble() < 0.5 ? -1f : 1f) * Between(0.25f, 0.5f, random)),
                    Vector3.up + new Vector3(Between(-0.2f, 0.2f, random), 0f, Between(-0.2f, 0.2f, random)),
                    length, width: 0.04f + length * 0.22f);
            }

            Attach(parent, "BrasaVo_ice", frost.ToMesh("BrasaVo_portal_ice"), material, UnityEngine.Rendering.ShadowCastingMode.On);
        }

        // ── The tar ─────────────────────────────────────────────────────────────────

        /// <summary>
        /// Tar: a coat over the wood, drips under the arch and one longer drip near the ground,
        /// and falling drops from the two lowest drip ends. Where the frame material has an
        /// emission map, the coat's texture is carved from it and glows with the frame.
        /// </summary>
        static void Tar(Transform parent, MeshBuilder wood, Surface surface, Ring ring, Material material, System.Random random, GameObject tarItem)
        {
            MeshBuilder tarred = new MeshBuilder();
            MeshBuilder drips = new MeshBuilder();
            // The base weight of 0.55 alone gives the coat a thickness of 0.0275 plus the 0.006
            // lift. Noise, upward faces high on the frame and the joint add to it.
            tarred.AddCrust(wood,
                (p, n) => 0.55f + 0.25f * Noise(p, 5.3f) + 0.35f * Smooth(0.2f, 0.8f, n.y) * Smooth(1.6f, 2.4f, p.y) + AtJoin(p) * 2.2f,
                thickness: 0.05f);

            List<Vector3> pools = new List<Vector3>();

            // Drips under the arch, longer towards the top.
            for (float angle = 52f + Between(0f, 6f, random); angle < 128f; angle += Between(5f, 13f, random))
            {
                if (random.NextDouble() < 0.12) continue;
                float pitch = Mathf.Sin(angle * Mathf.Deg2Rad);
                float length = 0.1f + Mathf.Pow((float)random.NextDouble(), 1.6f) * 0.6f * pitch * pitch;
                if (!surface.Underside(ring.At(angle, Between(0.15f, 0.45f, random), BeamZ + Between(-0.12f, 0.16f, random)), out Vector3 belly)) continue;
                Drip(drips, belly + Vector3.up * 0.05f, length + 0.05f, Between(0.05f, 0.08f, random));
                // The drip's lower end is recorded as a place drops can fall from.
                pools.Add(belly + Vector3.down * length);
            }

            // One longer drip, whose end leads the falling drops.
            float floorLength = Between(0.65f, 0.85f, random);
            if (surface.Underside(ring.At(Between(60f, 66f, random), 0.3f, BeamZ + 0.02f), out Vector3 pool))
            {
                Drip(drips, pool + Vector3.up * 0.06f, floorLength + 0.06f, width: 0.12f);
                // The drip's lower end, which usually comes first in the later ordering by height.
                pools.Insert(0, pool + Vector3.down * floorLength);
            }

            MeshRenderer existing = parent.GetComponent<MeshRenderer>();
            // The coat copies the frame's own material when the parent has a renderer, so the copy
            // can take the frame's emission map.
            Material tar = new Material(existing != null ? existing.sharedMaterial : material) { name = "BrasaVo_tar_coat" };
            Texture emission = tar.HasProperty("_EmissionMap") ? tar.GetTexture("_EmissionMap") : null;

            Color darkest = new Color(0.025f, 0.022f, 0.018f);
            tar.mainTexture = emission != null
                ? Repaint.Carve(null, Vector2.one, Vector2.zero,
                    darkest, emission, 0f, new Color(0.32f, 0.24f, 0.15f))
                : Texture2D.whiteTexture;
            // The carved texture is meant to cover the whole coat, so any scale or offset
            // inherited from the copied material is reset.
            tar.mainTextureScale = Vector2.one;
            tar.mainTextureOffset = Vector2.zero;
            // White leaves the carved texture's colours unchanged. Without it, the plain white
            // texture is tinted to the darkest tar colour.
            tar.color = emission != null ? Color.white : darkest;
            if (tar.HasProperty("_Glossiness")) tar.SetFloat("_Glossiness", 0.85f);

            GameObject coat = Attach(parent, "BrasaVo_tar", tarred.ToMesh("BrasaVo_portal_tar"), tar, UnityEngine.Rendering.ShadowCastingMode.On);
            // Only a coat carved from the emission map is given the component linked to the
            // frame's renderer.
            if (emission != null) coat.AddComponent<GlowWith>().m_frame = existing;
            Attach(parent, "BrasaVo_tar_drips", drips.ToMesh("BrasaVo_portal_tar_drips"), material, UnityEngine.Rendering.ShadowCastingMode.On);

            // Drops fall from the two lowest drip ends, using the tar item's mesh.
            Mesh drop = tarItem.GetComponentsInChildren<MeshFilter>(true)
                .Select(f => f.sharedMesh).FirstOrDefault(m => m != null);
            if (drop != null)
                foreach (Vector3 deepest in pools.OrderBy(t => t.y).Take(2))
                    Drops(parent, drop, material, deepest + Vector3.down * 0.02f, Between(0.4f, 0.8f, random));
        }

        /// <summary>Sap: a few drops hanging under the arch.</summary>
        static void Sap(Transform parent, Surface surface, Ring ring, Material material, System.Random random)
        {
            MeshBuilder sap = new MeshBuilder();

            // Each drop is tried once. A missed underside simply yields fewer drops.
            foreach (float angle in new[] { Between(40f, 52f, random), Between(64f, 74f, random), Between(118f, 128f, random), Between(140f, 150f, random), Between(10f, 20f, random) })
            {
                if (surface.Underside(ring.At(angle, Between(0.15f, 0.5f, random), BeamZ + Between(-0.12f, 0.14f, random)), out Vector3 lip))
                    Drip(sap, lip + Vector3.up * 0.04f, length: Between(0.08f, 0.24f, random), width: Between(0.035f, 0.055f, random));
            }
            Attach(parent, "BrasaVo_sap", sap.ToMesh("BrasaVo_portal_sap"), material, UnityEngine.Rendering.ShadowCastingMode.On);
        }

        // ── Primitives ──────────────────────────────────────────────────────────────

        /// <summary>
        /// A six-sided spike of four segments, starting a little behind its root and tapering
        /// to a point, each segment with a small sidestep so the outline is not a straight cone.
        /// </summary>
        static void Spike(MeshBuilder b, Vector3 root, Vector3 direction, float length, float width)
        {
            const int Sides = 6, Steps = 4;
            Vector3 axis = direction.normalized;
            List<Vector3> centres = new List<Vector3>();
            List<float> radii = new List<float>();

            // The spike starts behind its root by at most 6 cm, or by its width if that is
            // smaller, so thin spikes are not buried deeper than they are wide.
            Vector3 at = root - axis * Mathf.Min(0.06f, width);
            centres.Add(at);
            radii.Add(width);
            for (int step = 1; step <= Steps; step++)
            {
                float t = step / (float)Steps;
                // The sidestep depends on the root's position, so spikes at different places
                // wobble differently but the same spike always looks the same.
                at += axis * (length / Steps) + new Vector3(Mathf.Sin(step * 2.1f + root.x * 7f), 0f,
                    Mathf.Cos(step * 1.7f + root.z * 5f)) * (width * 0.08f);
                centres.Add(at);
                // A t^0.7 taper narrows quickly near the base. For example, at t 0.5 the radius is
                // already about 38% of the way from the width to the point.
                radii.Add(Mathf.Lerp(width, 0.002f, Mathf.Pow(t, 0.7f)));
            }
            b.AddTube(centres, radii, sides: Sides, from: new Vector2(0.2f, 0.2f), to: new Vector2(0.25f, 0.8f), flat: false);
        }

        /// <summary>
        /// A drop hanging from its top: eight-sided rings with a narrow neck, a bulb near the
        /// bottom and a point at the end; short drops keep a thicker neck.
        /// </summary>
        static void Drip(MeshBuilder b, Vector3 top, float length, float width)
        {
            const int Sides = 8;
            List<Vector3> centres = new List<Vector3>();
            List<float> radii = new List<float>();
            // Fractions of the length for each ring. The first sits 15% above the top, so the drop
            // begins inside the surface it hangs from.
            float[] step = { -0.15f, 0f, 0.25f, 0.55f, 0.78f, 0.9f, 0.97f, 1f };
            float[] radial = { 1.15f, 1f, 0.6f, 0.38f, 0.45f, 0.62f, 0.45f, 0.02f };
            // Drops 0.08 or shorter keep neck rings 2–4 at 0.8 of the width. From 0.33 on they use
            // the full neck profile. For example, a length of 0.205 blends halfway.
            float round = Mathf.Clamp01((length - 0.08f) / 0.25f);
            for (int i = 0; i < step.Length; i++)
            {
                centres.Add(top + Vector3.down * (length * step[i]));
                float scale = i is >= 2 and <= 4 ? Mathf.Lerp(0.8f, radial[i], round) : radial[i];
                radii.Add(width * scale);
            }
            b.AddTube(centres, radii, sides: Sides, from: new Vector2(0.3f, 0.3f), to: new Vector2(0.35f, 0.7f), flat: false);
        }

        /// <summary>A low mound: a raised centre and a nine-vertex rim of random radius.</summary>
        static void Mound(MeshBuilder b, Vector3 at, float radius, float height, System.Random random)
        {
            int baseIndex = b.Count;
            b.Vertex(at + Vector3.up * height, new Vector2(0.5f, 0.5f));
            const int Rim = 9;
            for (int i = 0; i < Rim; i++)
            {
                float angle = i * Mathf.PI * 2f / Rim;
                float lump = radius * (0.7f + 0.3f * (float)random.NextDouble());
                b.Vertex(at + new Vector3(Mathf.Cos(angle) * lump, -0.04f, Mathf.Sin(angle) * lump),
                    new Vector2(0.5f + Mathf.Cos(angle) * 0.3f, 0.5f + Mathf.Sin(angle) * 0.3f));
            }
            // The centre comes first and each rim pair is given in this order, so the faces wind
            // to point upward.
            for (int i = 0; i < Rim; i++) b.Triangle(baseIndex, baseIndex + 1 + (i + 1) % Rim, baseIndex + 1 + i);
        }

        static GameObject Attach(Transform parent, string name, Mesh mesh, Material material, UnityEngine.Rendering.ShadowCastingMode shadows)
        {
            GameObject piece = new GameObject(name);
            // Passing false keeps the local placement, so the piece sits at the parent's origin in
            // its space.
            piece.transform.SetParent(parent, false);
            piece.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = piece.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = shadows;
            return piece;
        }

        /// <summary>
        /// Continuous tar particles falling from one point, rendered with the given drop mesh.
        /// </summary>
        static void Drops(Transform parent, Mesh drop, Material material, Vector3 from, float rate)
        {
            GameObject emitter = new GameObject("BrasaVo_falling_tar");
            emitter.transform.SetParent(parent, false);
            emitter.transform.localPosition = from;
            ParticleSystem system = emitter.AddComponent<ParticleSystem>();
            // Stopped and cleared before setup, because Unity refuses a duration change on a
            // system that is playing.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = system.main;
            main.duration = 5f;
            main.loop = true;
            main.startLifetime = 0.75f;
            main.startSpeed = 0f;
            main.startSize = 0.04f;
            main.gravityModifier = 1f;
            // Simulated in world space, so drops already falling do not move with the portal.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // At most six drops exist at once, whatever the rate.
            main.maxParticles = 6;
            main.playOnAwake = true;

            ParticleSystem.EmissionModule emission = system.emission;
            emission.rateOverTime = rate;

            ParticleSystem.ShapeModule shape = system.shape;
            // Disabling the shape module makes every drop spawn at the emitter itself.
            shape.enabled = false;

            ParticleSystemRenderer renderer = emitter.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Mesh;
            renderer.mesh = drop;
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        static float Smooth(float from, float to, float x)
        {
            // A falling range (from > to) gives a weight that drops as x rises.
            float t = Mathf.Clamp01((x - from) / (to - from));
            return t * t * (3f - 2f * t);
        }

        static float Noise(Vector3 p, float scale) =>
            Mathf.PerlinNoise(p.x * scale + 31.7f, p.y * scale + p.z * scale * 0.7f + 11.3f);

        /// <summary>A random value between two bounds.</summary>
        static float Between(float from, float to, System.Random random) => from + (float)random.NextDouble() * (to - from);

        /// <summary>
        /// The frame's inner contour at every angle: the innermost extent of the source mesh's
        /// vertices in each 15° bin, taken as the minimum over a bin and its neighbours.
        /// </summary>
        class Ring
        {
            const int Bins = 24;
            readonly float[] _inner = new float[Bins];

            public Ring(Vector3[] vertices)
            {
                for (int i = 0; i < Bins; i++) _inner[i] = float.MaxValue;
                foreach (Vector3 vertex in vertices)
                {
                    Vector2 f = Flat(vertex);
                    // The clamp keeps an angle that rounds up to 360° in the last bin.
                    int bin = Mathf.Clamp((int)(Angle(f) / 15f), 0, Bins - 1);
                    _inner[bin] = Mathf.Min(_inner[bin], f.magnitude);
                }
                // Empty bins take the smaller of their neighbours.
                for (int i = 0; i < Bins; i++)
                    if (_inner[i] == float.MaxValue) _inner[i] = Mathf.Min(_inner[(i + 1) % Bins], _inner[(i + Bins - 1) % Bins]);
                // The smoothing reads from a copy, so each bin's minimum uses its neighbours'
                // values from before this pass.
                float[] source = (float[])_inner.Clone();
                for (int i = 0; i < Bins; i++)
                    _inner[i] = Mathf.Min(source[i], Mathf.Min(source[(i + 1) % Bins], source[(i + Bins - 1) % Bins]));
            }

            public float Inner(float angle)
            {
                // Bin i covers i*15° to (i+1)*15°, so subtracting half a bin interpolates between
                // bin centres. For example, 90° gives f 5.5, blending bins 5 and 6 equally. -42°
                // gives f -3.3, which wraps to bins 20 and 21 at 0.7.
                float f = angle / 15f - 0.5f;
                int bin = Mathf.FloorToInt(f);
                return Mathf.Lerp(_inner[((bin % Bins) + Bins) % Bins], _inner[((bin + 1) % Bins + Bins) % Bins], f - bin);
            }

            public Vector3 At(float angle, float depth, float z)
            {
                // Depth is a fraction of BeamDepth past the inner contour: 0 is the inner edge, 1
                // the outer edge.
                float r = Inner(angle) + depth * BeamDepth, a = angle * Mathf.Deg2Rad;
                return new Vector3(Centre.x + Mathf.Cos(a) * r, Centre.y + Mathf.Sin(a) * r, z);
            }

            /// <summary>
            /// Positive means the point lies past the outer edge of the beam at its angle. Negative
            /// means it lies within or inside it.
            /// </summary>
            public float Beyond(Vector3 p) => Flat(p).magnitude - (Inner(Angle(Flat(p))) + BeamDepth);
        }

        /// <summary>The reshaped frame mesh, kept for decorations to be placed onto it.</summary>
        public class Surface
        {
            readonly Vector3[] _v;
            readonly Vector3[] _n;
            readonly int[] _t;

            /// <summary>The frame-to-holder transform and its inverse.</summary>
            readonly Matrix4x4 _toHolder, _fromHolder;

            internal Surface(Mesh mesh, Matrix4x4 toHolder)
            {
                _v = mesh.vertices;
                _n = mesh.normals;
                _t = mesh.triangles;
                _toHolder = toHolder;
                _fromHolder = toHolder.inverse;
            }

            /// <summary>
            /// The nearest point on the surface and the normal of its triangle, both in the
            /// holder's space. The normal comes from the triangle itself, signed to face the
            /// same way as its smoothed vertex normals.
            /// </summary>
            public bool Closest(Vector3 holderPoint, out Vector3 point, out Vector3 normal)
            {
                // Queries arrive in the holder's space and are moved into the mesh's own space,
                // where the stored vertices live.
                Vector3 p = _fromHolder.MultiplyPoint3x4(holderPoint);
                float best = float.MaxValue;
                normal = point = Vector3.zero;

                // Every triangle is tested, so each query costs time in proportion to the triangle
                // count.
                for (int i = 0; i < _t.Length; i += 3)
                {
                    Vector3 a = _v[_t[i]], b = _v[_t[i + 1]], c = _v[_t[i + 2]];
                    Vector3 q = ClosestOnTriangle(p, a, b, c);
                    float distance = (q - p).sqrMagnitude;
                    // The normal is worked out only for triangles that improve on the best
                    // distance so far.
                    if (distance >= best) continue;

                    Vector3 face = Vector3.Cross(b - a, c - a);
                    // Degenerate triangles have no usable normal, so they are skipped even when
                    // nearest.
                    if (face.sqrMagnitude < 1e-10f) continue;
                    // A triangle's winding may disagree with its vertex normals. The summed
                    // smoothed normals decide which side faces out.
                    if (Vector3.Dot(face, _n[_t[i]] + _n[_t[i + 1]] + _n[_t[i + 2]]) < 0f) face = -face;

                    best = distance;
                    point = q;
                    normal = face.normalized;
                }

                // With no triangles, or only degenerate ones, there is no answer and the outputs
                // stay zero.
                if (best == float.MaxValue) return false;
                point = _toHolder.MultiplyPoint3x4(point);
                // Directions are transformed without translation and renormalised, since scale in
                // the frame transform changes their length.
                normal = _toHolder.MultiplyVector(normal).normalized;
                return true;
            }

            /// <summary>
            /// The lowest surface point hit by a ray cast upward from 80 cm below a point,
            /// within 1.6 m.
            /// </summary>
            internal bool Underside(Vector3 near, out Vector3 hit)
            {
                // These points are used in the mesh's own space, not converted through the frame
                // transform as Closest does.
                Vector3 from = near + Vector3.down * 0.8f;
                float distance = 1.6f;
                for (int i = 0; i < _t.Length; i += 3)
                {
                    if (RayUp(from, _v[_t[i]], _v[_t[i + 1]], _v[_t[i + 2]], out float d) && d < distance) distance = d;
                }
                hit = from + Vector3.up * distance;
                // Only a hit closer than the 1.6 m limit counts. For example, a hit at 0.75 lands
                // 5 cm below the start point.
                return distance < 1.6f;
            }

            /// <summary>
            /// The highest surface point hit by a ray cast downward from 80 cm above a point,
            /// within 1.6 m.
            /// </summary>
            internal bool Topside(Vector3 near, out Vector3 hit)
            {
                Vector3 from = near + Vector3.up * 0.8f;
                float distance = 1.6f;
                for (int i = 0; i < _t.Length; i += 3)
                {
                    if (Ray(from, Vector3.down, _v[_t[i]], _v[_t[i + 1]], _v[_t[i + 2]], out float d) && d < distance) distance = d;
                }
                hit = from + Vector3.down * distance;
                return distance < 1.6f;
            }

            /// <summary>Möller–Trumbore along +Y.</summary>
            static bool RayUp(Vector3 o, Vector3 a, Vector3 b, Vector3 c, out float t)
                => Ray(o, Vector3.up, a, b, c, out t);

            static bool Ray(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float t)
            {
                t = 0f;
                Vector3 ab = b - a, ac = c - a;
                Vector3 p = Vector3.Cross(d, ac);
                float det = Vector3.Dot(ab, p);
                // A ray lying in the triangle's plane has no single crossing.
                if (Mathf.Abs(det) < 1e-8f) return false;
                float inv = 1f / det;
                Vector3 tv = o - a;
                float u = inv * Vector3.Dot(tv, p);
                if (u < 0f || u > 1f) return false;
                Vector3 q = Vector3.Cross(tv, ab);
                float v = inv * Vector3.Dot(d, q);
                if (v < 0f || u + v > 1f) return false;
                t = inv * Vector3.Dot(ac, q);
                // Only hits ahead of the origin count, so triangles behind the start are ignored.
                return t > 0f;
            }

            static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
            {
                Vector3 ab = b - a, ac = c - a;
                Vector3 ap = p - a;
                float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
                // The branches below test the vertex regions, then the edge regions, and finally
                // the interior, returning the first region that contains the projection.
                if (d1 <= 0f && d2 <= 0f) return a;

                Vector3 bp = p - b;
                float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
                if (d3 >= 0f && d4 <= d3) return b;

                float vc = d1 * d4 - d3 * d2;
                if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));

                Vector3 cp = p - c;
                float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
                if (d6 >= 0f && d5 <= d6) return c;

                float vb = d5 * d2 - d1 * d6;
                if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));

                float va = d3 * d6 - d5 * d4;
                if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f)
                    return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));

                float denom = 1f / (va + vb + vc);
                // Barycentric weights of the interior point. Reaching here means the point
                // projects inside the triangle.
                return a + ab * (vb * denom) + ac * (vc * denom);
            }
        }

        class MeshBuilder
        {
            readonly List<Vector3> _v = new List<Vector3>();
            readonly List<Vector2> _uv = new List<Vector2>();
            readonly List<int> _t = new List<int>();

            public int Count => _v.Count;

            public int Vertex(Vector3 p, Vector2 uv)
            {
                _v.Add(p);
                _uv.Add(uv);
                return _v.Count - 1;
            }

            public void Triangle(int a, int b, int c)
            {
                _t.Add(a);
                _t.Add(b);
                _t.Add(c);
            }

            /// <summary>
            /// The source frame with every vertex above 0.3 m that lies beyond the ring's
            /// outline pulled back inside it and towards the <see cref="BeamZ"/> plane.
            /// </summary>
            public void AddFlattened(Mesh source, Ring ring)
            {
                // Offsetting indices lets the source be added to a builder that already holds
                // vertices.
                int offset = Count;
                Vector3[] vertices = source.vertices;
                Vector2[] uv = source.uv;
                for (int i = 0; i < vertices.Length; i++)
                {
                    Vector3 v = vertices[i];
                    float beyond = ring.Beyond(v);
                    // Only vertices above 0.3 m are reshaped, so the feet standing on the ground
                    // keep their shape.
                    if (beyond > 0f && v.y > 0.3f)
                    {
                        const float Allowed = 0.06f;
                        Vector2 f = Flat(v);
                        // The vertex ends up inside the outer edge by its overshoot, up to 6 cm.
                        // For example, an overshoot of 0.1 lands 0.06 inside the edge, and one of
                        // 0.02 lands 0.02 inside it.
                        float radius = f.magnitude - beyond - Mathf.Min(beyond, Allowed);
                        f = f.normalized * radius;
                        // The vertex is pulled fully onto the BeamZ plane once it is 0.5 or more
                        // beyond the edge.
                        v = new Vector3(Centre.x + f.x, Centre.y + f.y, Mathf.Lerp(v.z, BeamZ, Mathf.Clamp01(beyond * 2f)));
                    }
                    Vertex(v, uv[i]);
                }

                int[] sourceTriangles = source.triangles;
                for (int i = 0; i < sourceTriangles.Length; i += 3)
                    Triangle(offset + sourceTriangles[i], offset + sourceTriangles[i + 1], offset + sourceTriangles[i + 2]);
            }

            /// <summary>
            /// Moves the vertices at the top joint by a per-level offset, weighted by
            /// <see cref="AtJoin"/>.
            /// </summary>
            public void Join(int level)
            {
                for (int i = 0; i < _v.Count; i++)
                {
                    Vector3 v = _v[i];
                    float weight = AtJoin(v);
                    if (weight <= 0f) continue;
                    switch (level)
                    {
                        case 1:
                            // The rise fades with |x| and is zero beyond |x| 1.
                            v.y += weight * 0.32f * Mathf.Clamp01(1f - Mathf.Abs(v.x));
                            break;
                        case 2:
                            v.y -= weight * 0.1f;
                            v.x *= 1f - weight * 0.15f;
                            break;
                        case 3:
                            v.y -= weight * 0.22f;
                            break;
                        case 5:
                            v.x *= 1f - weight * 0.3f;
                            v.y += weight * 0.06f;
                            break;
                    }
                    _v[i] = v;
                }
            }

            /// <summary>
            /// One ring of <paramref name="sides"/> vertices per centre point, stitched in order.
            /// Each ring's frame is carried along from the previous one to keep the tube from
            /// twisting. <paramref name="flat"/> gives every quad its own vertices so the facets
            /// shade flat.
            /// </summary>
            public void AddTube(List<Vector3> centres, List<float> radii, int sides, Vector2 from, Vector2 to, bool flat)
            {
                List<int[]> rings = new List<int[]>();
                Vector3 lean = Vector3.zero;

                for (int c = 0; c < centres.Count; c++)
                {
                    // The last ring reuses the previous segment's direction, so a tube needs at
                    // least two centres.
                    Vector3 direction = (c < centres.Count - 1 ? centres[c + 1] - centres[c] : centres[c] - centres[c - 1]).normalized;
                    Vector3 right = c == 0
                        ? Vector3.Cross(direction, Mathf.Abs(direction.y) < 0.9f ? Vector3.up : Vector3.right).normalized
                        : Vector3.ProjectOnPlane(lean, direction).normalized;
                    lean = right;
                    Vector3 up = Vector3.Cross(direction, right);

                    int[] ring = new int[sides];
                    // v runs from 0 at the first ring to 1 at the last along the UV strip.
                    float v = c / (float)(centres.Count - 1);
                    for (int s = 0; s < sides; s++)
                    {
                        float angle = s * Mathf.PI * 2f / sides;
                        Vector3 offset = (right * Mathf.Cos(angle) + up * Mathf.Sin(angle)) * radii[c];
                        // A small u offset per side stops every vertex of a ring sampling the same
                        // texel.
                        Vector2 uv = Vector2.Lerp(from, to, v) + new Vector2(s / (float)sides * 0.04f, 0f);
                        ring[s] = Vertex(centres[c] + offset, uv);
                    }
                    rings.Add(ring);
                }

                for (int r = 0; r < rings.Count - 1; r++)
                    for (int s = 0; s < sides; s++)
                    {
                        int a = rings[r][s], b = rings[r][(s + 1) % sides];
                        int c = rings[r + 1][s], d = rings[r + 1][(s + 1) % sides];
                        // Flat tubes get unshared quads. Smooth ones share ring vertices between
                        // neighbouring faces.
                        if (flat) Quad(a, b, c, d);
                        else { Triangle(a, b, c); Triangle(b, d, c); }
                    }
            }

            // One quad (two triangles) on its own copies of the rim vertices, so it shades flat.
            void Quad(int a, int b, int c, int d)
            {
                // The ring vertices themselves stay in the builder unreferenced by these
                // triangles.
                int va = Vertex(_v[a], _uv[a]), vb = Vertex(_v[b], _uv[b]), vc = Vertex(_v[c], _uv[c]), vd = Vertex(_v[d], _uv[d]);
                Triangle(va, vb, vc);
                Triangle(vb, vd, vc);
            }

            /// <summary>
            /// A coating grown from <paramref name="surface"/>: the surface is subdivided twice,
            /// its vertices are welded by position, and every vertex is lifted along its normal
            /// by the weight times <paramref name="thickness"/>. Triangles whose corner weights
            /// sum to less than 0.45 are left out.
            /// </summary>
            public void AddCrust(MeshBuilder surface, Func<Vector3, Vector3, float> weight, float thickness)
            {
                // Two rounds give 16 triangles per source triangle, so the weights can vary within
                // one face of the wood.
                surface = surface.Subdivided().Subdivided();

                Dictionary<Vector3Int, int> welded = new Dictionary<Vector3Int, int>();
                List<Vector3> worn = new List<Vector3>();
                List<Vector3> normals = new List<Vector3>();
                List<Vector2> uvs = new List<Vector2>();
                int[] remap = new int[surface._v.Count];
                for (int i = 0; i < surface._v.Count; i++)
                {
                    Vector3 v = surface._v[i];
                    // Two-millimetre grid, so coincident vertices weld.
                    Vector3Int key = new Vector3Int(Mathf.RoundToInt(v.x * 500f), Mathf.RoundToInt(v.y * 500f), Mathf.RoundToInt(v.z * 500f));
                    if (!welded.TryGetValue(key, out int target))
                    {
                        welded[key] = target = worn.Count;
                        worn.Add(v);
                        normals.Add(Vector3.zero);
                        uvs.Add(surface._uv[i]);
                    }
                    remap[i] = target;
                }
                for (int i = 0; i < surface._t.Count; i += 3)
                {
                    int a = remap[surface._t[i]], b = remap[surface._t[i + 1]], c = remap[surface._t[i + 2]];
                    // The unnormalised cross product is twice the triangle's area, so larger faces
                    // weigh more in the vertex normal.
                    Vector3 faceNormal = Vector3.Cross(worn[b] - worn[a], worn[c] - worn[a]);
                    normals[a] += faceNormal;
                    normals[b] += faceNormal;
                    normals[c] += faceNormal;
                }

                float[] weights = new float[worn.Count];
                for (int i = 0; i < worn.Count; i++)
                {
                    normals[i] = normals[i].normalized;
                    // Weights are clamped to 0–3, which caps the lift at 3 times the thickness.
                    weights[i] = Mathf.Clamp(weight(worn[i], normals[i]), 0f, 3f);
                }

                int offset = Count;
                for (int i = 0; i < surface._v.Count; i++)
                {
                    int w = remap[i];
                    // Every vertex is lifted at least 6 mm, so even unweighted parts sit off the
                    // wood. The welded position is kept, but each vertex keeps its own UV.
                    Vertex(worn[w] + normals[w] * (0.006f + weights[w] * thickness), surface._uv[i]);
                }
                for (int i = 0; i < surface._t.Count; i += 3)
                {
                    int a = remap[surface._t[i]], b = remap[surface._t[i + 1]], c = remap[surface._t[i + 2]];
                    // Faces whose corners sum below 0.45 are dropped, so the coating ends where
                    // its weight fades.
                    if (weights[a] + weights[b] + weights[c] < 0.45f) continue;
                    Triangle(offset + surface._t[i], offset + surface._t[i + 1], offset + surface._t[i + 2]);
                }
            }

            /// <summary>
            /// One round of 1-to-4 triangle subdivision; each edge's midpoint is shared through
            /// a key packing both vertex indices into one long.
            /// </summary>
            public MeshBuilder Subdivided()
            {
                Dictionary<long, int> middles = new Dictionary<long, int>();
                MeshBuilder result = new MeshBuilder();
                result._v.AddRange(_v);
                result._uv.AddRange(_uv);

                int Middle(int i, int j)
                {
                    // The smaller index goes first, so both triangles sharing an edge get the same
                    // midpoint. The uint cast keeps the lower half from being sign-extended.
                    long key = i < j ? (long)i << 32 | (uint)j : (long)j << 32 | (uint)i;
                    if (!middles.TryGetValue(key, out int middle)) middles[key] = middle = result.Vertex((_v[i] + _v[j]) * 0.5f, (_uv[i] + _uv[j]) * 0.5f);
                    return middle;
                }

                for (int i = 0; i < _t.Count; i += 3)
                {
                    int a = _t[i], b = _t[i + 1], c = _t[i + 2];
                    int ab = Middle(a, b), bc = Middle(b, c), ca = Middle(c, a);
                    result.Triangle(a, ab, ca);
                    result.Triangle(ab, b, bc);
                    result.Triangle(ca, bc, c);
                    result.Triangle(ab, bc, ca);
                }

                return result;
            }

            public Mesh ToMesh(string name)
            {
                Mesh mesh = new Mesh { name = name };
                // Above 65000 vertices the mesh switches to 32-bit indices, since 16-bit indices
                // stop at 65535.
                if (_v.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.SetVertices(_v);
                mesh.SetUVs(0, _uv);
                mesh.SetTriangles(_t, 0);
                // Normals are recalculated from shared vertices, so shading is smooth except where
                // Quad gave faces their own vertices.
                mesh.RecalculateNormals();
                mesh.RecalculateTangents();
                mesh.RecalculateBounds();
                return mesh;
            }
        }

        struct Shoot
        {
            public float Angle;
            public float Length;
            public float Width;
            public float Tilt;
            public float Lean;
            public float Bend;
            public float Droop;
        }
    }
}
