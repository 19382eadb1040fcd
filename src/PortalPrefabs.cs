using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrasaVo.ProgressivePortals
{
    /// <summary>
    /// Builds one copy of the wooden portal per tier, once, and adds the copies to the scene, to
    /// the hammer and to the game's portal list.
    /// </summary>
    public static partial class PortalPrefabs
    {
        public const string SourcePrefab = "portal_wood";

        // What a copy costs to put together: 20 of the source tier's wood, 2 SurtlingCore, 10 of the biome's material.
        const int WoodAmount = 20, SurtlingCores = 2, BiomeMaterial = 10;

        // Inactive parent for the built copies and the colour-changed copies of the portal's own effects, kept across scene loads.
        static GameObject _holder;
        static CraftingStation _workbench;

        /// <summary>
        /// An unbound setting counts as needing the workbench.
        /// </summary>
        static bool NeedsWorkbench => !(Plugin.NoWorkbench?.Value ?? false);

        // Re-reads the setting for the pieces already built, which is what makes the toggle take effect.
        public static void ApplyWorkbenchRule() { foreach (var p in Prefabs) p.GetComponent<Piece>().m_craftingStation = NeedsWorkbench ? _workbench : null; }

        /// <summary>
        /// Dictionary order. Where order matters, Tiers.All is walked instead.
        /// </summary>
        public static IEnumerable<GameObject> Prefabs => Built.Values;

        /// <summary>
        /// Keyed by the tier's prefab name. Static, and kept alongside the holder across scene
        /// loads.
        /// </summary>
        static readonly Dictionary<string, GameObject> Built = new Dictionary<string, GameObject>();

        /// <summary>
        /// GraphicsDeviceType.Null is what a headless or batch-mode run reports.
        /// </summary>
        static bool Graphics => SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;

        public static bool Build(GameObject source, Func<string, GameObject> find)
        {
            // Once every tier has a copy this returns at once, so the three Register paths can all
            // call Build without building anything twice.
            if (Built.Count == Tiers.All.Length) return true;
            if (source == null) return false;

            // The holder is inactive, so copies under it do not wake up as live objects. It is
            // kept across scene loads because Built holds its children.
            if (_holder == null)
            {
                _holder = new GameObject("BrasaVo_ProgressivePortals_Prefabs");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }

            foreach (var t in Tiers.All)
            {
                // Tiers left from an earlier, incomplete call are kept and not built again.
                if (Built.ContainsKey(t.Prefab)) continue;

                var made = Make(t, source, find);
                if (made == null) return false; // game still loading; the next call finishes the job
                Built[t.Prefab] = made;
            }
            return true;
        }

        static GameObject Make(Tier tier, GameObject source, Func<string, GameObject> find)
        {
            var wood = find(tier.Wood)?.GetComponent<ItemDrop>();
            var core = find("SurtlingCore")?.GetComponent<ItemDrop>();
            var biome = find(tier.Material);
            var material = biome?.GetComponent<ItemDrop>();
            // Checked before anything is instantiated, so a missing item leaves nothing half-made
            // under the holder.
            if (wood == null || core == null || material == null)
            {
                Plugin.Log.LogWarning($"{tier.Prefab}: the game has no {tier.Wood}, SurtlingCore or {tier.Material} yet");
                return null;
            }

            var prefab = UnityEngine.Object.Instantiate(source, _holder.transform, false);
            prefab.name = tier.Prefab;

            var link = prefab.AddComponent<BiomePortal>();
            link.m_tier = tier.Prefab;

            // Same crafting station as the source prefab, unless the setting does without it.
            var piece = prefab.GetComponent<Piece>();
            // Taken before the next line can clear it, so the source's station is kept even when
            // the first build happens with the setting off. ApplyWorkbenchRule can then put it
            // back later.
            if (_workbench == null) _workbench = piece.m_craftingStation;
            piece.m_craftingStation = NeedsWorkbench ? _workbench : null;
            piece.m_name = tier.NameToken;
            piece.m_description = tier.DescriptionToken;
            piece.m_resources = new[]
            {
                new Piece.Requirement { m_resItem = wood,     m_amount = WoodAmount,     m_recover = true },
                new Piece.Requirement { m_resItem = core,     m_amount = SurtlingCores,  m_recover = true },
                new Piece.Requirement { m_resItem = material, m_amount = BiomeMaterial,  m_recover = true },
            };

            var portal = prefab.GetComponent<TeleportWorld>();
            portal.m_allowAllItems = false;

            // Headless clients delete the rendering but keep the logic, so everything below is skipped there.
            if (Graphics)
            {
                // Colour times a float scales alpha too. Glow (0.5, 0.2, 1, 1) at strength 1.5
                // becomes (0.75, 0.3, 1.5, 1.5).
                portal.m_colorTargetfound = tier.Glow * tier.GlowStrength;
                // Null slots stay null, so each material index still lines up with its sub-mesh.
                foreach (var mr in prefab.GetComponentsInChildren<MeshRenderer>(true))
                    mr.sharedMaterials = mr.sharedMaterials.Select(m => m == null ? null : Repaint.Frame(m, tier)).ToArray();

                Recolour(portal, tier);
                Reshape.Apply(prefab, tier, find);
                if (tier.Yggdrasil)
                {
                    var shift = prefab.AddComponent<ColorShift>();
                    shift.m_tier = tier.Prefab;
                    shift.m_from = tier.Glow;
                    // Shifts towards a pale sky blue.
                    shift.m_to = new Color(0.45f, 0.80f, 1.0f);
                    prefab.AddComponent<Lightning>();
                }
                Effects.Apply(prefab, tier, find);

                // The source must have New/small_portal with a MeshRenderer; the steps below all
                // work on it.
                var frame = prefab.transform.Find("New/small_portal").GetComponent<MeshRenderer>();
                // Read from the source's material before the bark and world-tree steps replace it,
                // so every carving below works from the original emission map.
                var mask = frame.sharedMaterial.HasProperty("_EmissionMap") ? frame.sharedMaterial.GetTexture("_EmissionMap") : null;
                if (tier.Level == 1) Bark(prefab, find, "SwampTree1", new Color(0.78f, 0.80f, 0.72f));
                else if (tier.Level == 2)
                {
                    BarkBlend(prefab, find, new[] { ("Pinetree_01_Stub", "bark3"), ("Birch1", "birch") }, new Color(0.92f, 0.95f, 1.0f));
                    var ice = find("caverock_ice_stalagtite")?.GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial;
                    FrostPaint.Apply(frame, frame.GetComponent<MeshFilter>().sharedMesh, ice, Reshape.FrostWeight);
                }
                else if (tier.Yggdrasil) WorldTree(prefab, find);
                else if (tier.Level == 4) Bark(prefab, find, "YggdrasilWood", new Color(0.85f, 0.80f, 0.95f));
                else if (tier.Level == 5) BarkBlend(prefab, find, new[] { ("Pinetree_01_Stub", "bark3"), ("GreydwarfEye", "bark") }, new Color(0.8f, 0.68f, 0.56f));
                // The first matching branch wins. Level 3 gets no carving here unless it is the
                // world tree.
                if (tier.Level == 1)      Repaint.Carve(frame, mask, 0.0f, new Color(0.9f, 0.84f, 0.66f), "_MainTex");
                else if (tier.Level == 5) Repaint.Carve(frame, mask, 0.0f, new Color(0.55f, 0.25f, 0.75f), "_MainTex");
                else if (tier.Yggdrasil)  Repaint.Carve(frame, mask, 0.0f, new Color(0.35f, 0.85f, 0.45f), "_MainTex");
                else if (tier.Level != 3) Repaint.Carve(frame, mask, 0.75f);

                // The world-tree portal has its emissive mask blacked out as well.
                if (tier.Yggdrasil) Repaint.Carve(frame, mask, 0.0f, Color.black, "_EmissiveMaskTex");

                Decorate(prefab, tier, biome, Layout(tier));
                if (tier.Yggdrasil)
                {
                    // A single shoot growing out of the ring.
                    Decorate(prefab, tier, find("YggaShoot_small1"), new[]
                    {
                        Spot.Set(80f, 0.90f, 0.02f, new Vector3(0, 40, 0)),
                    });
                }
                else if (tier.Level == 5)
                {
                    // The seeds are found by the name Decorate gave its root above
                    // ("BrasaVo_decoration_" plus the item's name), so this has to come after the
                    // biome decoration. Without that child, Sparkle and Seeds both do nothing.
                    var seeds = prefab.transform.Find("New/BrasaVo_decoration_AncientSeed");
                    Glowing(seeds, tier);
                    Sparkle(seeds, biome);
                    Reshape.Vines(prefab, tier, Seeds(seeds));
                    ElderHead(prefab, find("TrophyTheElder"));
                    GreydwarfHeads(prefab, find, tier);
                }
                else if (tier.Level == 1)
                {
                    Decorate(prefab, tier, find("TrophySkeleton"), Skulls());
                }
                else if (tier.Level == 4)
                {
                    // The Mistlands are the bugs, so the Queen's own weapons, her wings and half her guard go on this one.
                    Decorate(prefab, tier, find("Mandible"),         Mandibles());
                    Decorate(prefab, tier, find("TrophySeeker"),     Wings());
                    Decorate(prefab, tier, find("QueenDrop"),        QueenPlates());
                    Decorate(prefab, tier, find("TrophySeekerBrute"), Head());
                }

                // Its own picture where there is one, so what the portal menu shows is still the thing itself.
                var icon = Icons.Load(tier.Prefab);
                if (icon != null) piece.m_icon = icon;
                else if (piece.m_icon != null) piece.m_icon = Repaint.Icon(piece.m_icon, tier);
            }

            Plugin.Log.LogInfo($"{tier.Prefab} made from {source.name}: {WoodAmount} {tier.Wood}, {SurtlingCores} SurtlingCore, " +
                               $"{BiomeMaterial} {tier.Material}, lets through {string.Join(", ", Tiers.Allowed(tier, false))}");
            return prefab;
        }

        static void Recolour(TeleportWorld portal, Tier tier)
        {
            // A reference into the portal's own hierarchy has been remapped by Instantiate to the
            // copy's child, so this recolours the copy in place and leaves the source alone.
            if (portal.m_target_found != null) RecolourEffect(portal.m_target_found.transform, tier);

            var connected = portal.m_connected;
            if (connected?.m_effectPrefabs == null) return;
            foreach (var e in connected.m_effectPrefabs)
            {
                // Effects that carry a ZNetView keep the shared original and are not recoloured.
                if (e?.m_prefab == null || e.m_prefab.GetComponent<ZNetView>() != null) continue;

                // Instantiating the portal also copied its effect list, so pointing this entry at
                // a new copy changes only this tier. The copy waits under the inactive holder,
                // named with the tier's suffix.
                var copy = UnityEngine.Object.Instantiate(e.m_prefab, _holder.transform, false);
                copy.name = e.m_prefab.name + "_" + tier.Prefab;
                RecolourEffect(copy.transform, tier);
                e.m_prefab = copy;
            }
        }

        internal static void RecolourEffect(Transform root, Tier tier)
        {
            // Lights and emitters follow the tier's glow.
            foreach (var light in root.GetComponentsInChildren<Light>(true)) light.color = tier.Glow;
            foreach (var effect in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Particle modules are handles onto the system, so writing through this local copy
                // changes the emitter. The same holds for the other modules below.
                var main = effect.main;
                var start = main.startColor;

                // Near-black emitters are left as they are.
                if (start.mode == ParticleSystemGradientMode.TwoColors && start.colorMax.maxColorComponent < 0.1f) continue;

                // Only two-colour starts are tested. Orange (1, 0.5, 0) has saturation 1 and
                // becomes GlowDeep to Glow, while grey (0.6, 0.6, 0.6) has saturation 0 and is
                // repainted instead.
                if (start.mode == ParticleSystemGradientMode.TwoColors && Saturated(start.colorMax)) main.startColor = new ParticleSystem.MinMaxGradient(tier.GlowDeep, tier.Glow);
                else main.startColor = Repaint.Gradient(start, tier);

                var over = effect.colorOverLifetime;
                if (over.enabled) over.color = Repaint.Gradient(over.color, tier);
                var trails = effect.trails;
                if (trails.enabled) trails.colorOverLifetime = Repaint.Gradient(trails.colorOverLifetime, tier);

                var custom = effect.customData;
                if (custom.enabled)
                    foreach (var stream in new[] { ParticleSystemCustomData.Custom1, ParticleSystemCustomData.Custom2 })
                        if (custom.GetMode(stream) == ParticleSystemCustomDataMode.Color)
                            custom.SetColor(stream, Repaint.Gradient(custom.GetColor(stream), tier));

                var rend = effect.GetComponent<ParticleSystemRenderer>();
                if (rend != null) rend.sharedMaterials = rend.sharedMaterials.Select(m => Repaint.Particle(m, tier)).ToArray();
            }
        }

        /// <summary>
        /// Any colour with saturation of at least 0.15 counts, whatever its hue.
        /// </summary>
        static bool Saturated(Color c) { Color.RGBToHSV(c, out _, out var s, out _); return s >= 0.15f; }

        static string Describe(ParticleSystem.MinMaxGradient g)
        {
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Gradient: return "gradient " + string.Join(" ", g.gradient.colorKeys.Select(k => $"{k.time:0.00}:{k.color}"));
                case ParticleSystemGradientMode.TwoGradients: return "two gradients " + string.Join(" ", g.gradientMax.colorKeys.Select(k => $"{k.time:0.00}:{k.color}"));
                default: return $"{g.mode} {g.color} {g.colorMin} {g.colorMax}";
            }
        }

        // Mandibles settling into the wood: left tip down, right tip up, tips in towards the portal.
        static IEnumerable<Spot> Mandibles()
        {
            // Mirrored pairs about the top: 14° and 166°, and −22° and 202°, each add up to 180°.
            // The tilt flips sign with each mirrored partner.
            yield return Spot.Laid(14f,   1.0f, -22f, true);
            yield return Spot.Laid(166f,  1.0f,  22f, false);
            yield return Spot.Laid(-22f,  0.9f, -12f, true);
            yield return Spot.Laid(202f,  0.9f,  12f, false);
        }

        // The Queen's wings, folded down the two sides.  A wing is spread along its length, not pointed, so each spot is run
        // along the radius and laid back behind the portal.  Mirrored wings hang opposite ways up, which is what a pair of these is.
        static IEnumerable<Spot> Wings()
        {
            // 84° and 96° straddle the top by 6° each, with opposite tilt, and the second is
            // mirrored.
            yield return new Spot(84f, 0.15f, -0.14f, 1.1f, false) { Radial = true, Tilt = 8f, Back = 0.8f };
            yield return new Spot(96f, 0.15f, -0.14f, 1.1f, false) { Radial = true, Tilt = -8f, Back = 0.8f, Mirror = true };
        }

        // Three shell plates set on the ring itself.
        static IEnumerable<Spot> QueenPlates()
        {
            // The extra positional arguments are twist, lift and wobble, in degrees.
            yield return new Spot(30f, 0.15f, 0.02f, 0.62f, false, 8f, -18f, 6f);
            yield return new Spot(157f, 0.15f, -0.02f, 0.58f, false, -6f, -20f, 6f);
            yield return new Spot(-38f, 0.15f, 0.0f, 0.55f, false, 4f, -16f, 6f);
        }

        // Centre and rough radius of each seed model already set on the ring.
        static List<(Vector3, float)> Seeds(Transform root)
        {
            var list = new List<(Vector3, float)>();
            if (root == null) return list;

            foreach (Transform seed in root)
            {
                var mesh = seed.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) continue;

                // Pivot plus the rotated, scaled centre of the mesh bounds, in the seeds root's
                // space.
                var centre = seed.localPosition + seed.localRotation * Vector3.Scale(mesh.bounds.center, seed.localScale);
                // Only the x scale is used, so uniform scale is assumed. Extents (0.1, 0.1, 0.1)
                // at scale 2 give 0.173 × 2 × 0.55 ≈ 0.19.
                float radius = mesh.bounds.extents.magnitude * Mathf.Abs(seed.localScale.x) * 0.55f;
                list.Add((centre, radius));
            }
            return list;
        }

        // Each seed on the ring gets the item's own light and a small sparkle in the seed's glow colour.
        static void Sparkle(Transform seeds, GameObject item)
        {
            var source = item != null ? item.GetComponent<ParticleSystem>() : null;
            var glow = item != null ? item.GetComponentInChildren<Light>(true) : null;
            if (seeds == null || source == null) return;

            // A snapshot of the children, since lights and sparkles are added under the same
            // parent inside the loop.
            foreach (var seed in seeds.Cast<Transform>().ToList())
            {
                var mesh = seed.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) continue;

                if (glow != null)
                {
                    var lit = UnityEngine.Object.Instantiate(glow.gameObject, seeds, false);
                    lit.name = "BrasaVo_seed_light";
                    lit.transform.localPosition = seed.localPosition + seed.localRotation * Vector3.Scale(mesh.bounds.center, seed.localScale);
                    lit.transform.localRotation = Quaternion.identity;
                    lit.transform.localScale = Vector3.one;
                }

                var sparkle = new GameObject("BrasaVo_seed_sparkle");
                sparkle.transform.SetParent(seeds, false);
                sparkle.transform.localPosition = seed.localPosition + seed.localRotation * Vector3.Scale(mesh.bounds.center, seed.localScale);
                var ps = sparkle.AddComponent<ParticleSystem>();
                // Adding a ParticleSystem also adds its renderer, so it is there to take the
                // source's material.
                sparkle.GetComponent<ParticleSystemRenderer>().sharedMaterial = source.GetComponent<ParticleSystemRenderer>().sharedMaterial;
                // Stopped and cleared before being set up. It then starts from these settings on
                // awake when a placed piece becomes active.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                var main = ps.main;
                main.loop = true;
                main.playOnAwake = true;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.4f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.02f, 0.12f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.12f);
                var mat = seed.GetComponent<MeshRenderer>()?.sharedMaterial;
                var c = mat != null && mat.HasProperty("_EmissionColor") ? mat.GetColor("_EmissionColor") : Color.white;
                // A lifted, brighter glow. Emission (0.5, 0.1, 0.8) gives (0.9, 0.34, 1.0) at
                // alpha 0.9, and without an emission colour white stays white.
                main.startColor = new Color(Mathf.Clamp01(c.r * 1.4f + 0.2f), Mathf.Clamp01(c.g * 1.4f + 0.2f), Mathf.Clamp01(c.b * 1.4f + 0.2f), 0.9f);
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                // At 6 per second and at most 1.4 s each, about 8 are alive at once, so the cap of
                // 20 is rarely reached.
                main.maxParticles = 20;

                var emission = ps.emission;
                emission.rateOverTime = 6f;
                var shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = mesh.bounds.extents.magnitude * Mathf.Abs(seed.localScale.x) * 0.5f;
            }
        }

        // Greydwarf trophy heads set round the ring, their eyes glowing violet.
        static void GreydwarfHeads(GameObject prefab, Func<string, GameObject> find, Tier tier)
        {
            var deco = prefab.transform.Find("New") ?? prefab.transform;
            var root = new GameObject("BrasaVo_greydwarf_heads").transform;
            root.SetParent(deco, false);
            var surface = Reshape.SurfaceOf(tier);
            // One violet copy per source eye material, so the two plain greydwarf heads share
            // their eyes' material.
            var eyes = new Dictionary<Material, Material>();

            Material Eye(Material m)
            {
                // Only materials whose names start with "eye" (ordinal, case-sensitive) and that
                // have an emission colour are changed. Others stay shared with the trophy.
                if (m == null || !m.name.StartsWith("eye", StringComparison.Ordinal) || !m.HasProperty("_EmissionColor")) return m;
                if (!eyes.TryGetValue(m, out var lit))
                {
                    var violet = new Color(0.42f, 0.02f, 0.9f);
                    lit = new Material(m) { name = m.name + "_" + tier.Prefab, color = violet };
                    lit.EnableKeyword("_EMISSION");
                    // Emission at 0.8 of the violet, about (0.34, 0.02, 0.72).
                    lit.SetColor("_EmissionColor", violet * 0.8f);
                    eyes[m] = lit;
                }
                return lit;
            }

            var heads = new[]
            {
                ("TrophyGreydwarfBrute", 90f, 0.85f),
                ("TrophyGreydwarf", 22f, 0.55f),
                ("TrophyGreydwarfShaman", 140f, 0.6f),
                ("TrophyGreydwarf", 205f, 0.5f),
            };
            foreach (var (name, angle, height) in heads)
            {
                var attach = find(name)?.transform.Find("attach");
                if (attach == null) { Plugin.Log.LogWarning($"{tier.Prefab}: no {name} head to set on it"); continue; }

                var head = new GameObject(name).transform;
                head.SetParent(root, false);
                var bounds = default(Bounds);
                bool found = false;

                foreach (var part in attach.GetComponentsInChildren<MeshRenderer>(true))
                {
                    var mesh = part.GetComponent<MeshFilter>()?.sharedMesh;
                    if (mesh == null) continue;

                    var copy = new GameObject(part.name);
                    copy.transform.SetParent(head, false);
                    // The part's transform in attach space. Its columns give position, forward, up
                    // and per-axis scale, read back out below.
                    var local = attach.worldToLocalMatrix * part.transform.localToWorldMatrix;
                    copy.transform.localPosition = local.GetColumn(3);
                    copy.transform.localRotation = Quaternion.LookRotation(local.GetColumn(2), local.GetColumn(1));
                    copy.transform.localScale = new Vector3(local.GetColumn(0).magnitude, local.GetColumn(1).magnitude, local.GetColumn(2).magnitude);
                    copy.AddComponent<MeshFilter>().sharedMesh = mesh;
                    var rend = copy.AddComponent<MeshRenderer>();
                    rend.sharedMaterials = part.sharedMaterials.Select(Eye).ToArray();
                    rend.shadowCastingMode = ShadowCastingMode.On;

                    if (part.name == "model" && part.transform.parent == attach)
                    {
                        bounds = GeometryUtility.CalculateBounds(mesh.vertices, local);
                        found = true;
                    }
                }
                if (!found) continue;

                // Scaled so the model's height matches the table: a 0.5-tall model and height 0.85
                // give 1.7. The 0.01 floor keeps a flat mesh from dividing by zero.
                head.localScale = Vector3.one * (height / Mathf.Max(bounds.size.y, 0.01f));
                float rad = angle * Mathf.Deg2Rad;
                // The outward normal of the ellipse, not the line from its centre. At 45° this is
                // (0.544, 0.524) before normalising, about (0.72, 0.69), rather than (0.707,
                // 0.707).
                var radial = new Vector3(Mathf.Cos(rad) / RingX, Mathf.Sin(rad) / RingY, 0).normalized;
                var pos = RingCentre + new Vector3(Mathf.Cos(rad) * RingX, Mathf.Sin(rad) * RingY, 0);
                if (surface != null && surface.Closest(pos + radial * 0.6f, out var hit, out _)) pos = hit;

                // The top head stands on the ring by its base; the others sit by their centre.
                if (angle == 90f)
                    head.localPosition = pos + new Vector3(0f, -0.35f, 0.16f) - Vector3.Scale(new Vector3(bounds.center.x, bounds.min.y, bounds.center.z), head.localScale);
                else
                    head.localPosition = pos + new Vector3(0f, 0f, 0.24f) - radial * 0.08f - Vector3.Scale(bounds.center, head.localScale);
            }
        }

        // Around the outside of the ring: jaws at the sides facing in, the dome at the top with its brow toward the portal.
        static IEnumerable<Spot> Skulls()
        {
            yield return Spot.Set(90f, 0.62f, 0.27f, Vector3.zero);                    // dome, brow in towards the portal
            yield return Spot.Set(28f, 0.42f, 0.27f, new Vector3(0f, 0f, -25f));      // jaw over the lower right node
            yield return Spot.Set(152f, 0.42f, 0.27f, new Vector3(0f, 0f, 25f));      // jaw over the lower left node
        }

        // One head ornamenting the top of the ring.
        static IEnumerable<Spot> Head()
        {
            yield return Spot.Set(90f, 0.95f, 0.18f, Vector3.zero);
        }

        // Copies of an item's model set round the ring at the given spots.
        static void Decorate(GameObject prefab, Tier tier, GameObject item, IEnumerable<Spot> spots)
        {
            // A missing item adds nothing.
            if (item == null) return;

            // The item's largest real mesh.
            var model = item.GetComponentsInChildren<MeshRenderer>(true)
                .Where(r => r.GetComponent<MeshFilter>()?.sharedMesh != null)
                .Where(r => r.GetComponent<MeshFilter>().sharedMesh.vertexCount > 24)      // a real mesh, not a shadow or marker
                .OrderByDescending(r => r.GetComponent<MeshFilter>().sharedMesh.bounds.size.sqrMagnitude)
                .FirstOrDefault();
            if (model == null) { Plugin.Log.LogWarning($"{tier.Prefab}: {item.name} has no model to decorate with"); return; }

            var mf = model.GetComponent<MeshFilter>();
            var size = mf.sharedMesh.bounds.size;
            // Index of the longest axis, ties going to x and then y. For example, size (0.2, 1.0,
            // 0.05) gives a = 1, thin = 2.
            int a = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
            int thin = size.x <= size.y && size.x <= size.z ? 0 : size.y <= size.z ? 1 : 2;
            // For a cube both picks land on the same axis, so the thinnest is moved on to the next
            // one.
            if (thin == a) thin = (a + 1) % 3;

            // Normalising the rotation puts the mesh's longest axis on +Z and its thinnest on +Y,
            // so what is left is then the same turn for every source whatever shape it came out of.
            var up = Vector3.zero; var forward = Vector3.zero;
            up[a] = 1f; forward[thin] = 1f;
            var fit = Quaternion.Inverse(Quaternion.LookRotation(up, forward));
            float along = size[a];

            var deco = prefab.transform.Find("New") ?? prefab.transform;
            // The three axis indices add up to 3, so this is whichever axis is left. In the
            // example above it is 0.
            int depth = 3 - a - thin;
            var root = new GameObject("BrasaVo_decoration_" + item.name).transform;
            root.SetParent(deco, false);

            // Seeded by the level, so the wobble is the same on every build. Each Decorate call on
            // a tier starts again from the same seed.
            var rng = new System.Random(tier.Level);
            var surface = Reshape.SurfaceOf(tier);

            foreach (var spot in spots)
            {
                // 0° is the +X side and 90° the top. With RingCentre and the radii, 90° lands at
                // (0, 2.80, 0) and 0° at (1.30, 1.45, 0).
                float rad = spot.Angle * Mathf.Deg2Rad;
                var ring = RingCentre + new Vector3(Mathf.Cos(rad) * RingX, Mathf.Sin(rad) * RingY, 0);
                // The same ellipse normal as for the greydwarf heads, so the spots and the surface
                // probe agree on "outward".
                var radial = new Vector3(Mathf.Cos(rad) / RingX, Mathf.Sin(rad) / RingY, 0).normalized;
                var ringTangent = new Vector3(-radial.y, radial.x, 0);

                var worldPos = ring + radial * spot.Out + Vector3.forward * spot.Forward;
                // Scale that makes the longest axis Size long: Size 1.08 on a mesh 0.6 long gives
                // 1.8.
                float scale = spot.Size / along;
                // Mathf.Sign returns 1 for zero, so a spot with no forward offset points to +Z.
                var axis = spot.Along ? Vector3.forward * Mathf.Sign(spot.Forward) : radial;

                var sign = Vector3.one;
                var alignment = fit; // lines the model's own axes up; a fixed decoration keeps its authored orientation instead
                Quaternion rot;
                if (spot.Fixed)
                {
                    // A hand-aligned decoration, identical on every tier: replaces the run/sink placement entirely.
                    alignment = Quaternion.identity;
                    rot = Quaternion.Euler(spot.Euler);
                    // Scaled by the bounds diagonal instead. Size 0.62 on a diagonal of 0.5 gives
                    // 0.62 / 0.5 × 1.4 ≈ 1.74.
                    scale = spot.Size / mf.sharedMesh.bounds.size.magnitude * 1.4f;
                    // Set on the frame's surface, lifted by a fraction of the model's height.
                    if (surface != null && surface.Closest(worldPos + Vector3.up * 0.6f, out var p, out _))
                        worldPos = p + Vector3.up * (mf.sharedMesh.bounds.extents.y * scale * 0.2f) + Vector3.forward * spot.Forward;
                }
                else if (spot.Radial)
                {
                    // The model's axis runs along the radius, tilted off square towards the top of the portal.
                    var lay = Quaternion.AngleAxis(spot.Tilt, Vector3.forward) * radial;
                    if (spot.Back > 0f)
                    {
                        // Laid back over the ring rather than held out level.
                        lay = Vector3.Slerp(lay, Vector3.back, spot.Back).normalized;
                    }
                    // Laid back, the direction comes close to Vector3.back, which is parallel to
                    // forward and would leave LookRotation no usable up, so right is used then.
                    var turn = spot.Back > 0f ? Vector3.right : Vector3.forward;
                    rot = Quaternion.LookRotation(lay, turn);
                    // Stood off the surface along the way it points.
                    if (surface != null && surface.Closest(worldPos + radial * 0.5f, out var sp, out _))
                        worldPos = sp + lay * (spot.Size * 0.25f) + Vector3.forward * spot.Forward;

                    // Negative scale on the one axis that is neither the longest nor the thinnest
                    // mirrors the copy, giving the opposite-handed partner of a pair.
                    if (spot.Mirror) sign[depth] = -1f;
                }
                else if (spot.Along)
                {
                    // Close to the ring's plane the piece follows the radius instead of the depth.
                    if (Mathf.Abs(spot.Forward) < 0.15f) axis = radial;

                    // Settled onto the surface along its normal, sunk by a share of the model's thickness.
                    var probed = axis;
                    if (surface != null && surface.Closest(worldPos + axis * 0.5f, out var post, out var pn))
                    {
                        probed = pn;
                        // A negative Sink, as the layouts use, sets it into the surface instead of
                        // off it.
                        worldPos = post + pn * (mf.sharedMesh.bounds.size[thin] * scale * spot.Sink);
                    }
                    var tangent = Mathf.Abs(spot.Forward) < 0.15f ? radial : probed;
                    var turned = Quaternion.AngleAxis(spot.Twist, tangent);
                    var square = Vector3.ProjectOnPlane(ringTangent, tangent);
                    rot = turned * Quaternion.LookRotation(square.normalized, tangent);
                }
                else
                {
                    // Standing round the ring, leaned by its lift and turned by its twist plus a little random wobble.
                    rot = Quaternion.AngleAxis(spot.Lift, Vector3.forward)
                        * Quaternion.AngleAxis(spot.Twist + ((float)rng.NextDouble() * 2f - 1f) * spot.Wobble, radial)
                        * Quaternion.LookRotation(ringTangent, radial);
                    if (surface != null && surface.Closest(worldPos + radial * 0.5f, out var hit, out _))
                        worldPos = hit + radial * (mf.sharedMesh.bounds.size[thin] * scale * spot.Sink);
                }

                var obj = new GameObject(item.name);
                obj.transform.SetParent(root, false);
                obj.transform.localPosition = worldPos;
                // alignment turns the mesh onto its normalised axes first, and rot then places it.
                obj.transform.localRotation = rot * alignment;
                obj.transform.localScale = sign * scale;
                // Sit the shape's own bounding centre on the spot rather than its pivot, so what the spot names is the
                // part that lands on the frame and not whichever corner the model happens to be authored around.
                obj.transform.localPosition -= obj.transform.localRotation * Vector3.Scale(mf.sharedMesh.bounds.center, obj.transform.localScale);

                var copyFilter = obj.AddComponent<MeshFilter>();
                copyFilter.sharedMesh = mf.sharedMesh;
                var copyRenderer = obj.AddComponent<MeshRenderer>();
                // The item's materials are shared, not copied.
                copyRenderer.sharedMaterials = model.sharedMaterials;
                copyRenderer.shadowCastingMode = ShadowCastingMode.On;
            }
        }

        // The world-tree root's own material on the frame, with the rune marks drawn over it in an additive layer
        // that RuneGlow drives.
        static void WorldTree(GameObject prefab, Func<string, GameObject> find)
        {
            var root = find("YggdrasilRoot");
            var rootMaterial = root?.GetComponentsInChildren<MeshRenderer>(true).Select(x => x.sharedMaterial)
                            .FirstOrDefault(m => m != null && m.shader.name.Contains("Yggdrasil"));
            // Falls back to searching every loaded shader when Shader.Find returns nothing.
            var additive = Shader.Find("Legacy Shaders/Particles/Additive") ?? Resources.FindObjectsOfTypeAll<Shader>()
                            .FirstOrDefault(sh => sh.name == "Legacy Shaders/Particles/Additive");
            var frame = prefab.transform.Find("New/small_portal")?.GetComponent<MeshRenderer>();
            if (rootMaterial == null || frame == null) { Plugin.Log.LogWarning($"No world-tree root in the game for {prefab.name}"); return; }

            var mask = frame.sharedMaterial.HasProperty("_EmissionMap") ? frame.sharedMaterial.GetTexture("_EmissionMap") : null;
            // The frame takes the world-tree material even when the marks below are skipped.
            frame.sharedMaterial = new Material(rootMaterial) { name = rootMaterial.name + "_portal" };
            // Without an emission map or the additive shader, the marks layer is not built.
            if (mask == null || additive == null) return;

            var marks = new GameObject("BrasaVo_marks");
            marks.transform.SetParent(frame.transform, false);
            // A copy of the frame mesh, so the vertex colours set below do not change the mesh the
            // frame itself uses.
            var mesh = UnityEngine.Object.Instantiate(frame.GetComponent<MeshFilter>().sharedMesh);
            mesh.name = "BrasaVo_portal_marks";
            // Every vertex white, so the vertex colour leaves the texture and tint unchanged.
            var colours = new Color[mesh.vertexCount];
            for (int i = 0; i < colours.Length; i++) colours[i] = Color.white;
            mesh.colors = colours;
            marks.AddComponent<MeshFilter>().sharedMesh = mesh;

            var mr = marks.AddComponent<MeshRenderer>();
            mr.sharedMaterial = new Material(additive) { name = "BrasaVo_portal_marks", mainTexture = mask };
            // Black adds nothing under additive blending, so the marks give no light as built.
            mr.sharedMaterial.SetColor("_TintColor", Color.black);
            mr.shadowCastingMode = ShadowCastingMode.Off;
            // 0.8% larger, so the overlay sits just outside the frame's surface rather than at the
            // same depth.
            marks.transform.localScale = Vector3.one * 1.008f;
            marks.AddComponent<RuneGlow>();
        }

        static void Bark(GameObject prefab, Func<string, GameObject> find, string source, Color tint)
        {
            var tree = find(source);
            var mat = tree?.GetComponentsInChildren<MeshRenderer>(true).Select(r => r.sharedMaterial)
                          .FirstOrDefault(m => m != null && m.mainTexture != null);
            var mr = prefab.transform.Find("New/small_portal")?.GetComponent<MeshRenderer>();
            if (mat == null || mr == null) { Plugin.Log.LogWarning($"No bark on {source} in the game for {prefab.name}"); return; }

            // A copy of the frame's material, so the source prefab's material is left unchanged.
            var mine = new Material(mr.sharedMaterial) { name = mr.sharedMaterial.name + "_" + source };
            mine.mainTexture = mat.mainTexture;
            mine.color = tint;
            // A normal map is carried over only when both materials have that slot.
            if (mat.HasProperty("_BumpMap") && mine.HasProperty("_BumpMap")) mine.SetTexture("_BumpMap", mat.GetTexture("_BumpMap"));
            mr.sharedMaterial = mine;
        }

        // The material that is the tree itself rather than its framing, by name first and then by anything loaded at all.
        static Material FindBark(Func<string, GameObject> find, string prefab, string hint)
        {
            // The prefab's own bark first, then any loaded bark whose name holds the hint, the
            // shortest name winning.
            var mat = find(prefab)?.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).FirstOrDefault(IsBark)
                      ?? Resources.FindObjectsOfTypeAll<Material>()
                             .Where(m => IsBark(m) && m.name.IndexOf(hint, StringComparison.OrdinalIgnoreCase) >= 0)
                             .OrderBy(m => m.name.Length)
                             .FirstOrDefault();
            return mat;
        }

        // Several trunks on one portal rather than a favourite among them: every source is laid over the whole portal and
        // averaged into one baked 1024 texture rather than a second set of materials per frame.
        static void BarkBlend(GameObject prefab, Func<string, GameObject> find, (string prefab, string hint)[] sources, Color tint)
        {
            var mr = prefab.transform.Find("New/small_portal")?.GetComponent<MeshRenderer>();
            var mats = sources.Select(s => FindBark(find, s.prefab, s.hint)).ToArray();
            if (mr == null || mats.Any(b => b == null)) { Plugin.Log.LogWarning($"No {string.Join("/", sources.Select(s => s.hint))} bark in the game for {prefab.name}"); return; }

            Plugin.Log.LogInfo($"{prefab.name}: bark from {string.Join(", ", mats.Select(b => b.name + "/" + b.mainTexture.name))}");
            var tex = mats.Select(b => Repaint.Readable(b.mainTexture)).ToArray();
            // 1024 × 1024 = 1,048,576 pixels, each sampled once per source while the portal is
            // built.
            var pixels = new Color[1024 * 1024];
            for (int y = 0; y < 1024; y++)
                for (int x = 0; x < 1024; x++)
                {
                    // Pixel centres: x = 0 samples at 0.5 / 1024.
                    float u = (x + 0.5f) / 1024f, v = (y + 0.5f) / 1024f;
                    var p = Color.black;
                    for (int i = 0; i < tex.Length; i++)
                    {
                        // Sampled with each material's own tiling and offset.
                        var scale = mats[i].mainTextureScale;
                        var off = mats[i].mainTextureOffset;
                        // With the scale doubled, each source repeats twice across the baked
                        // texture on top of its own tiling. Each source adds 1/n of its colour, so
                        // with two barks each gives half.
                        p += tex[i].GetPixelBilinear(u * scale.x * 2f + off.x, v * scale.y * 2f + off.y) / tex.Length;
                    }
                    p.a = 1f;
                    pixels[y * 1024 + x] = p;
                }

            var baked = new Texture2D(1024, 1024, TextureFormat.RGBA32, true) { name = prefab.name + "_bark", wrapMode = TextureWrapMode.Repeat };
            baked.SetPixels(pixels);
            // Builds the mipmaps and drops the CPU copy, so the baked texture cannot be read back
            // afterwards.
            baked.Apply(true, true);

            var mixed = new Material(mr.sharedMaterial) { name = mr.sharedMaterial.name + "_blend" };
            mixed.mainTexture = baked;
            // The sources' tiling is already baked in, so the result is shown once, unscaled.
            mixed.mainTextureScale = Vector2.one;
            mixed.mainTextureOffset = Vector2.zero;
            mixed.color = tint;
            mr.sharedMaterial = mixed;
        }

        // m_prefabs is the scene's own list and m_namedPrefabs is what GetPrefab actually reads, so each copy goes into both.
        public static void Register(ZNetScene scene)
        {
            var source = scene.GetPrefab(SourcePrefab);
            // Nothing is registered until every tier exists, so the scene gets all of the copies
            // or none.
            if (!Build(source, scene.GetPrefab)) return;

            // A private field, reached through Harmony's Traverse.
            var named = Traverse.Create(scene).Field("m_namedPrefabs").GetValue<Dictionary<int, GameObject>>();
            foreach (var prefab in Prefabs)
            {
                // A repeated call does not add the same copy twice. The hash key is the tier's
                // prefab name, set when it was made.
                if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
                named[prefab.name.GetStableHashCode()] = prefab;
            }

            // The hammer's build menu lives in ObjectDB, so the pieces go in there too when it already exists.
            if (ObjectDB.instance != null) Register(ObjectDB.instance);
        }

        public static void Register(ObjectDB db)
        {
            // An ObjectDB with no items yet cannot give the hammer, so nothing is done until a
            // later call.
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;

            var pieces = db.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            var source = pieces?.m_pieces.FirstOrDefault(p => p != null && p.name == SourcePrefab);
            // Build only uses this source while some tier is still missing.
            if (source == null || ZNetScene.instance == null || !Build(source, ZNetScene.instance.GetPrefab)) return;

            // The tiers go straight after the wooden portal in Tiers.All order. With the source at
            // index 10 they take 11, 12 and so on, and a tier already in the list becomes the
            // point the next one follows.
            int where = pieces.m_pieces.IndexOf(source);
            foreach (var tier in Tiers.All)
            {
                // Build returned true, so every tier is present here.
                var prefab = Built[tier.Prefab];
                if (pieces.m_pieces.Contains(prefab)) { where = pieces.m_pieces.IndexOf(prefab); continue; }
                pieces.m_pieces.Insert(++where, prefab);
            }
        }

        // The game recognises portals by their prefab hash, so each copy's hash goes on its list.
        public static void Register(Game game)
        {
            foreach (var tier in Tiers.All)
            {
                var hash = tier.Prefab.GetStableHashCode();
                // Checked so repeated calls add each hash only once.
                if (!game.PortalPrefabHash.Contains(hash)) game.PortalPrefabHash.Add(hash);
            }
        }

        // Where the carvings go: a ring around the swirl. The ring is an ellipse, so the radius is taken per-axis
        // rather than once for both.
        const float RingX = 1.30f, RingY = 1.35f;
        /// <summary>
        /// The ring's centre, 1.45 up from the pivot.
        /// </summary>
        static readonly Vector3 RingCentre = new Vector3(0, 1.45f, 0);

        struct Spot
        {
            public float Angle;   // clockwise from east
            public float Out;     // how far out from the ring along the radius
            public float Forward; // offset along the portal's depth
            public float Size;    // size along the model's longest axis
            public bool Along;    // runs outward along the ring rather than standing tangentially round it
            public float Twist, Lift, Wobble;  // turn about its own axis, lean off the ring, random spread of the twist
            public float Sink;    // how far it is set off the surface, as a share of the model's thickness
            public float Tilt;    // angle off square to the ring, signed towards the top of the portal
            public float Back;    // how far the wings are laid back over the ring, 0..1
            public bool Radial, Mirror, Fixed;
            public Vector3 Euler;

            /// <summary>
            /// Defaults: no twist or lift, 20° of wobble and a 0.02 sink.
            /// </summary>
            public Spot(float angle, float @out, float forward, float size, bool along, float twist = 0, float lift = 0, float wobble = 20, float sink = 0.02f)
            { Angle = angle; Out = @out; Forward = forward; Size = size; Along = along; Twist = twist; Lift = lift; Wobble = wobble; Sink = sink; Radial = false; Mirror = false; Tilt = 0; Fixed = false; Euler = Vector3.zero; Back = 0f; }
            // Fixed on the ring, identically everywhere: for the ornamentation that has to match and line up across tiers.
            public static Spot Set(float angle, float size, float forward, Vector3 euler) =>
                new Spot(angle, 0.10f, forward, size, false, 0f, 0f, 20f, 0.02f) { Fixed = true, Euler = euler };
            // Laid along the radius, tilted and optionally mirrored.
            public static Spot Laid(float angle, float size, float tilt, bool mirror) =>
                new Spot(angle, 0.15f, 0f, size, false, 0f, 0f, 20f, 0.02f) { Radial = true, Tilt = tilt, Mirror = mirror };
        }

        // Where copies of the biome material's own model go round the ring, per tier.
        static IEnumerable<Spot> Layout(Tier tier)
        {
            if (tier.Yggdrasil)
            {
                // Four pieces along the upper ring, each pushed randomly to the front or the back.
                var rng = new System.Random(5);
                // A fixed seed, and the iterator makes a new Random on each enumeration, so the
                // layout repeats exactly.
                float[] upper = { 52, 70, 110, 128 };
                for (int i = 0; i < upper.Length; i++)
                {
                    var a = upper[i];
                    yield return new Spot(a + Between(rng, -6f, 6f), 0.1f, (rng.NextDouble() < 0.5 ? -1f : 1f) * 0.24f,
                        Between(rng, 0.1f, 0.17f), true, 0, 0, 20, -0.3f);
                }
                // Two more standing out from the ring lower down.
                float[] lower = { 35, 150 };
                for (int i = 0; i < lower.Length; i++)
                {
                    var a = lower[i];
                    yield return new Spot(a + Between(rng, -5f, 5f), 0.2f, Between(rng, -0.08f, 0.08f),
                        Between(rng, 0.12f, 0.2f), false, 0, 0, 20, -0.35f);
                }
                yield break;
            }

            switch (tier.Level)
            {
                case 1:   // a run of pieces laid along the ring, and one more at the top
                {
                    // From −46° to 218° in 22° steps, 13 pieces, plus the one at the top.
                    for (float a = -46f; a <= 226f; a += 22f)
                        yield return new Spot(a, 0.10f, 0.24f, 1.08f, true, 5, 0, 20, 0.12f);
                    yield return new Spot(90, 0.05f, 0.22f, 0.95f, true, 0, 0, 20, 0.02f);
                    break;
                }
                case 2:   // pieces of varying size at uneven steps round the ring
                {
                    var rng = new System.Random(2);
                    // Steps of 15° to 23°, from −14° to at most 194°.
                    for (float a = -14f; a <= 194f; a += 15f + (float)rng.NextDouble() * 8f)
                        yield return new Spot(a, 0.22f, ((float)rng.NextDouble() - 0.5f) * 0.12f,
                            0.38f + (float)rng.NextDouble() * 0.22f, false, 0, 0, 20, -0.18f);
                    break;
                }
                case 3:   // nothing round this ring
                    break;
                case 5:   // six pieces round the ring, alternately to the front and the back
                {
                    // Each pair mirrors about the top: −30/210, 12/168 and 48/132.
                    var spots = new[] { (-30f, 0.14f, 0.85f), (12f, -0.12f, 0.75f), (48f, 0.16f, 0.70f), (132f, -0.14f, 0.70f), (168f, 0.12f, 0.75f), (210f, -0.14f, 0.85f) };
                    foreach (var (a, f, s) in spots) yield return new Spot(a, 0.20f, f, s, false, 20, 0, 25, -0.22f);
                    break;
                }
                // Every level not named above, level 4 among them.
                default:  // two rows of small pieces round the ring, front and back, leaving the top clear
                {
                    var rng = new System.Random(4);
                    for (int side = -1; side <= 1; side += 2)
                    {
                        // The back row starts 6° later, so the two rows do not line up.
                        float start = -64f + (side < 0 ? 0f : 6f);
                        for (float a = start; a <= 244f; a += Between(rng, 9f, 16f))
                        {
                            if (a > 78f && a < 102f) continue; // the top of the ring is left clear
                            yield return new Spot(a, 0.15f, side * 0.05f, Between(rng, 0.3f, 0.5f), false,
                                                 Between(rng, -10f, 10f), Between(rng, -30f, -14f), 12f, 0.02f);
                        }
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Needs a main texture and "bark" or "trunk" in the name, in any case.
        /// </summary>
        internal static bool IsBark(Material m) => m != null && m.mainTexture != null && (m.name.IndexOf("bark", System.StringComparison.OrdinalIgnoreCase) >= 0 || m.name.IndexOf("trunk", System.StringComparison.OrdinalIgnoreCase) >= 0);

        /// <summary>
        /// Uniform between a and b, for example 9 to 16 degrees.
        /// </summary>
        static float Between(System.Random rng, float a, float b) => a + (float)rng.NextDouble() * (b - a);
    }
}
