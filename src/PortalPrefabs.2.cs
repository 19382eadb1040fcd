using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace BrasaVo.ProgressivePortals;

public static class PortalPrefabs
{
    public const string SourcePrefab = "portal_wood";
    private const int WoodAmount = 20;
    private const int SurtlingCores = 2;
    private const int BiomeMaterial = 10;
    private const float RingX = 1.3f;
    private const float RingY = 1.35f;
    private static readonly Vector3 RingCentre = new(0f, 1.45f, 0f);

    private static readonly Dictionary<string, GameObject> Built = new();
    private static GameObject _holder;
    private static CraftingStation _workbench;

    /// <summary>
    /// With no config entry bound yet, the workbench stays required.
    /// </summary>
    private static bool NeedsWorkbench => !(Plugin.NoWorkbench?.Value ?? false);

    public static void ApplyWorkbenchRule()
    {
        // Runs over the tiers already built, so a config change after registration takes effect on
        // the existing prefabs; the bench comes from the first clone made.
        foreach (var prefab in Prefabs)
            prefab.GetComponent<Piece>().m_craftingStation = NeedsWorkbench ? _workbench : null;
    }

    public static IEnumerable<GameObject> Prefabs => Built.Values;

    // A headless server has no graphics device, so its portals are left unpainted.
    private static bool Graphics => SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;

    public static bool Build(GameObject source, Func<string, GameObject> find)
    {
        // Once every tier is built, later calls return true straight away; a tier built on an
        // earlier call is skipped below, so a call that failed part way can be retried without
        // making duplicates.
        if (Built.Count == Tiers.All.Length) return true;
        if (source == null) return false;
        if (_holder == null)
        {
            // All clones are parented under one inactive holder kept across scene loads, so the
            // templates never wake up, run or show in the world while they wait to be
            // instantiated.
            _holder = new GameObject("BrasaVo_ProgressivePortals_Prefabs");
            _holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_holder);
        }
        foreach (var tier in Tiers.All)
        {
            if (Built.ContainsKey(tier.Prefab)) continue;
            var made = Make(tier, source, find);
            // One tier whose items the game has not loaded yet stops the whole pass and returns
            // false; tiers already made stay in Built, and the next call carries on from the
            // missing one.
            if (made == null) return false;
            Built[tier.Prefab] = made;
        }
        return true;
    }

    private static GameObject Make(Tier tier, GameObject source, Func<string, GameObject> find)
    {
        var wood = find(tier.Wood)?.GetComponent<ItemDrop>();
        var core = find("SurtlingCore")?.GetComponent<ItemDrop>();
        var material = find(tier.Material);
        var item = material?.GetComponent<ItemDrop>();
        if (wood == null || core == null || item == null)
        {
            Plugin.Log.LogWarning($"{tier.Prefab}: the game has no {tier.Wood}, SurtlingCore or {tier.Material} yet");
            return null;
        }

        // Instantiated under the inactive holder with worldPositionStays false, so the clone keeps
        // the source's local layout and never runs Awake while it sits there.
        var clone = UnityEngine.Object.Instantiate(source, _holder.transform, false);
        clone.name = tier.Prefab;
        clone.AddComponent<BiomePortal>().m_tier = tier.Prefab;

        var piece = clone.GetComponent<Piece>();
        // The wood portal's own crafting station is taken from the first clone, so
        // ApplyWorkbenchRule can put it back after the rule has cleared it.
        if (_workbench == null) _workbench = piece.m_craftingStation;
        piece.m_craftingStation = NeedsWorkbench ? _workbench : null;
        piece.m_name = tier.NameToken;
        piece.m_description = tier.DescriptionToken;
        piece.m_resources = new[]
        {
            new Piece.Requirement { m_resItem = wood, m_amount = WoodAmount, m_recover = true },
            new Piece.Requirement { m_resItem = core, m_amount = SurtlingCores, m_recover = true },
            new Piece.Requirement { m_resItem = item, m_amount = BiomeMaterial, m_recover = true },
        };

        var portal = clone.GetComponent<TeleportWorld>();
        // Turning this off is what lets Tiers.Allowed decide, per tier, which items may go
        // through; the log line at the end lists them.
        portal.m_allowAllItems = false;

        if (Graphics)
        {
            portal.m_colorTargetfound = tier.Glow * tier.GlowStrength;
            foreach (var mesh in clone.GetComponentsInChildren<MeshRenderer>(true))
                mesh.sharedMaterials = mesh.sharedMaterials.Select(m => m == null ? null : Repaint.Frame(m, tier)).ToArray();
            Recolour(portal, tier);
            Reshape.Apply(clone, tier, find);

            if (tier.Yggdrasil)
            {
                var shift = clone.AddComponent<ColorShift>();
                shift.m_tier = tier.Prefab;
                shift.m_from = tier.Glow;
                shift.m_to = new Color(0.45f, 0.8f, 1f);
                clone.AddComponent<Lightning>();
            }

            Effects.Apply(clone, tier, find);

            // The ring and its emission map are read before any bark or blend swaps the ring's
            // material, so the carved marks still come from the wood portal's own texture.
            var ring = clone.transform.Find("New/small_portal").GetComponent<MeshRenderer>();
            var mark = ring.sharedMaterial.HasProperty("_EmissionMap") ? ring.sharedMaterial.GetTexture("_EmissionMap") : null;
            // Every tier chosen here is paired with a Carve call further down; level 3, which is
            // not the world tree, keeps the ring's material and gets no carve.
            if (tier.Level == 1) Bark(clone, find, "SwampTree1", new Color(0.78f, 0.8f, 0.72f));
            else if (tier.Level == 2)
            {
                BarkBlend(clone, find, [("Pinetree_01_Stub", "bark3"), ("Birch1", "birch")], new Color(0.92f, 0.95f, 1f));
                // Looked up again here because BarkBlend has just put a new material on the ring;
                // the renderer is the same, but its material is not the one read above.
                var frosted = clone.transform.Find("New/small_portal").GetComponent<MeshRenderer>();
                var ice = find("caverock_ice_stalagtite")?.GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial;
                FrostPaint.Apply(frosted, frosted.GetComponent<MeshFilter>().sharedMesh, ice, Reshape.FrostWeight);
            }
            else if (tier.Yggdrasil) WorldTree(clone, find);
            else if (tier.Level == 4) Bark(clone, find, "YggdrasilWood", new Color(0.85f, 0.8f, 0.95f));
            else if (tier.Level == 5) BarkBlend(clone, find, [("Pinetree_01_Stub", "bark3"), ("GreydwarfEye", "bark")], new Color(0.8f, 0.68f, 0.56f));

            // A WorldTree's portal mark is its rune symbols, written by RuneGlow.
            if (tier.Level == 1) Repaint.Carve(ring, mark, 0f, new Color(0.9f, 0.84f, 0.66f));
            else if (tier.Level == 5) Repaint.Carve(ring, mark, 0f, new Color(0.86f, 0.74f, 0.95f));
            else if (tier.Yggdrasil) Repaint.Carve(ring, mark, 0f, new Color(0.82f, 0.95f, 0.85f));
            else if (tier.Level != 3) Repaint.Carve(ring, mark, 0.75f);
            // The world tree's emissive mask is blacked out so the ring lights only through
            // RuneGlow's separate layer.
            if (tier.Yggdrasil) Repaint.Carve(ring, mark, 0f, Color.black, "_EmissiveMaskTex");

            // Material is the tier's biome item itself; Layout gives no spots for level 3, so that
            // tier gets an empty decoration holder.
            Decorate(clone, tier, material, Layout(tier));
            if (tier.Yggdrasil)
            {
                Decorate(clone, tier, find("YggaShoot_small1"),
                    [Spot.Set(80f, 0.9f, 0.02f, new Vector3(0f, 40f, 0f))]);
            }
            else if (tier.Level == 5)
            {
                // This path depends on Decorate naming its holder "BrasaVo_decoration_" plus the
                // item name, so it only resolves when the level 5 material is the AncientSeed
                // item.
                var seeds = clone.transform.Find("New/BrasaVo_decoration_AncientSeed");
                Glowing(seeds, tier);
                Sparkle(seeds, material, tier);
                // Seeds reads each seed's centre and radius from the decorations just placed, so
                // Decorate for the material must run before this.
                Reshape.Vines(clone, tier, Seeds(seeds));
                ElderHead(clone, find("TrophyTheElder"));
            }
            else if (tier.Level == 1)
            {
                // The Skeleton Gate: a lord's skull, with a smaller skull either side.
                Decorate(clone, tier, find("TrophySkeleton"), Skulls());
            }
            else if (tier.Level == 4)
            {
                Decorate(clone, tier, find("Mandible"), Mandibles());
                Decorate(clone, tier, find("TrophySeeker"), Wings());
                Decorate(clone, tier, find("QueenDrop"), QueenPlates());
                Decorate(clone, tier, find("TrophySeekerBrute"), Head());
            }

            // The tier's own icon if there is one, otherwise the wood portal's icon re-framed.
            var icon = Icons.Load(tier.Prefab);
            // A shipped icon wins; otherwise the clone's icon, still the wood portal's, is
            // re-framed for the tier.
            if (icon != null) piece.m_icon = icon;
            else if (piece.m_icon != null) piece.m_icon = Repaint.Icon(piece.m_icon, tier);
        }

        Plugin.Log.LogInfo($"{tier.Prefab} made from {source.name}: {WoodAmount} {tier.Wood}, {SurtlingCores} SurtlingCore, " +
            $"{BiomeMaterial} {tier.Material}, lets through {string.Join(", ", Tiers.Allowed(tier, false))}");
        return clone;
    }

    /// The portal's target-found effect and the effects played on connecting are recoloured
    /// to the tier's glow; connecting effects are copied first, so the wood portal keeps its own.
    private static void Recolour(TeleportWorld portal, Tier tier)
    {
        if (portal.m_target_found != null) RecolourEffect(portal.m_target_found.transform, tier);
        if (portal.m_connected?.m_effectPrefabs == null) return;
        foreach (var effect in portal.m_connected.m_effectPrefabs)
        {
            // Effects that carry a ZNetView are networked objects and are left as they are; only
            // local effects are copied.
            if (effect?.m_prefab == null || effect.m_prefab.GetComponent<ZNetView>() != null) continue;
            // Copied under the holder before recolouring, because m_effectPrefabs points at
            // prefabs shared with the wood portal and recolouring them in place would change it
            // too.
            var copy = UnityEngine.Object.Instantiate(effect.m_prefab, _holder.transform, false);
            copy.name = effect.m_prefab.name + "_" + tier.Prefab;
            RecolourEffect(copy.transform, tier);
            // This writes into the effect entry, so it only stays local if the clone owns its own
            // effect list, not one shared with the source.
            effect.m_prefab = copy;
        }
    }

    internal static void RecolourEffect(Transform root, Tier tier)
    {
        foreach (var light in root.GetComponentsInChildren<Light>(true)) light.color = tier.Glow;
        foreach (var particles in root.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = particles.main;
            var gradient = main.startColor;
            // A two-colour start whose brighter end has no channel above 0.1 is treated as near
            // black and left alone.
            if (gradient.mode == ParticleSystemGradientMode.TwoColors && gradient.colorMax.maxColorComponent < 0.1f)
                continue; // embers rise from black, they are not coloured
            // A two-colour start with some colour in it becomes a deep-to-bright range in the
            // tier's glow instead of a shifted version of the old colours.
            if (gradient.mode == ParticleSystemGradientMode.TwoColors && Warm(gradient.colorMax))
                main.startColor = new ParticleSystem.MinMaxGradient(tier.GlowDeep, tier.Glow);
            else
                main.startColor = Repaint.Gradient(gradient, tier);
            var colour = particles.colorOverLifetime;
            if (colour.enabled) colour.color = Repaint.Gradient(colour.color, tier);
            var trails = particles.trails;
            if (trails.enabled) trails.colorOverLifetime = Repaint.Gradient(trails.colorOverLifetime, tier);
            var custom = particles.customData;
            if (custom.enabled)
                foreach (var stream in new[] { ParticleSystemCustomData.Custom1, ParticleSystemCustomData.Custom2 })
                    if (custom.GetMode(stream) == ParticleSystemCustomDataMode.Color)
                        custom.SetColor(stream, Repaint.Gradient(custom.GetColor(stream), tier));

            var renderer = particles.GetComponent<ParticleSystemRenderer>();
            if (renderer != null)
                renderer.sharedMaterials = renderer.sharedMaterials.Select(m => Repaint.Particle(m, tier)).ToArray();
        }
    }

    private static bool Warm(Color c)
    {
        Color.RGBToHSV(c, out _, out var saturation, out _);
        // Only saturation counts, so a bright white or grey range is not warm and takes the
        // Repaint.Gradient path.
        return saturation >= 0.15f;
    }

    private static string Describe(ParticleSystem.MinMaxGradient g) =>
        g.mode switch
        {
            ParticleSystemGradientMode.Gradient => "gradient " + string.Join(" ",
                g.gradient.colorKeys.Select(k => $"{k.time:0.00}:{k.color}")),
            ParticleSystemGradientMode.TwoGradients => "two gradients " + string.Join(" ",
                g.gradientMax.colorKeys.Select(k => $"{k.time:0.00}:{k.color}")),
            _ => g.mode + " " + g.color + " " + g.colorMin + " " + g.colorMax,
        };

    /// <summary>
    /// Uniform float in [min, max) taken from the given generator, so a fixed seed gives the same
    /// layout every run.
    /// </summary>
    private static float Ex(float min, float max, System.Random rng) => min + (float)rng.NextDouble() * (max - min);

    private struct Spot
    {
        public float Angle, Out, Forward, Size, Twist, Lift, Wobble, Sink, Tilt, Back;
        public bool Along, Radial, Mirror, Fixed;
        public Vector3 Euler;

        /// <summary>
        /// Defaults give a spot a random ±20 degree turn around its radius and push it 2% of its
        /// thickness off the surface.
        /// </summary>
        public Spot(float angle, float @out, float forward, float size, bool along,
            float twist = 0f, float lift = 0f, float wobble = 20f, float sink = 0.02f)
        {
            Angle = angle; Out = @out; Forward = forward; Size = size; Along = along;
            Twist = twist; Lift = lift; Wobble = wobble; Sink = sink;
            Radial = Mirror = Fixed = false; Tilt = 0f; Euler = Vector3.zero; Back = 0f;
        }

        /// <summary>
        /// Fixed spots use their own Euler turn and size the model by its whole diagonal rather
        /// than its longest side.
        /// </summary>
        public static Spot Set(float angle, float size, float forward, Vector3 euler) =>
            new(angle, 0.1f, forward, size, false) { Fixed = true, Euler = euler };

        /// <summary>
        /// Radial spots point out of the face; Mirror flips the copy along its depth axis so a pair
        /// looks like left and right.
        /// </summary>
        public static Spot Out_(float angle, float size, float tilt, bool mirror) =>
            new(angle, 0.15f, 0f, size, false) { Radial = true, Tilt = tilt, Mirror = mirror };
    }

    private static IEnumerable<Spot> Mandibles()
    {
        yield return Spot.Out_(14f, 1f, -22f, true);
        yield return Spot.Out_(166f, 1f, 22f, false);
        yield return Spot.Out_(-22f, 0.9f, -12f, true);
        yield return Spot.Out_(202f, 0.9f, 12f, false);
    }

    private static IEnumerable<Spot> Wings()
    {
        // Back 0.8 swings each wing most of the way from the radius to point backward; the two
        // differ only in tilt sign and mirroring.
        yield return new Spot(84f, 0.15f, -0.14f, 1.1f, false) { Radial = true, Tilt = 8f, Back = 0.8f, Mirror = false };
        yield return new Spot(96f, 0.15f, -0.14f, 1.1f, false) { Radial = true, Tilt = -8f, Back = 0.8f, Mirror = true };
    }

    private static IEnumerable<Spot> QueenPlates()
    {
        yield return new Spot(30f, 0.15f, 0.02f, 0.62f, false, 8f, -18f, 6f);
        yield return new Spot(157f, 0.15f, -0.02f, 0.58f, false, -6f, -20f, 6f);
        yield return new Spot(-38f, 0.15f, 0f, 0.55f, false, 4f, -16f, 6f);
    }

    /// Tints the seeds' materials towards the portal's glow and lets them emit it.
    private static void Glowing(Transform root, Tier tier)
    {
        if (root == null) return;
        // One copy per distinct source material, so seeds sharing a material also share one tinted
        // copy.
        var made = new Dictionary<Material, Material>();
        foreach (var mesh in root.GetComponentsInChildren<MeshRenderer>(true))
            mesh.sharedMaterials = mesh.sharedMaterials.Select(m =>
            {
                if (m == null) return null;
                if (!made.TryGetValue(m, out var mine))
                {
                    mine = new Material(m) { name = m.name + "_" + tier.Prefab };
                    // 35% of the way from the material's colour to the glow, e.g. white toward
                    // pure blue gives (0.65, 0.65, 1).
                    mine.color = Color.Lerp(m.color, tier.Glow, 0.35f);
                    if (mine.HasProperty("_EmissionColor"))
                    {
                        mine.EnableKeyword("_EMISSION");
                        // A 1.6 multiplier pushes the emission above the glow colour's own
                        // brightness.
                        mine.SetColor("_EmissionColor", tier.Glow * 1.6f);
                    }
                    made[m] = mine;
                }
                return mine;
            }).ToArray();
    }

    /// Where each seed sits in this portal's local space, and how wide it is.
    private static List<(Vector3 at, float radius)> Seeds(Transform root)
    {
        var list = new List<(Vector3, float)>();
        if (root == null) return list;
        // Only the direct children of the holder are read, one per Decorate copy; the centre
        // carries the same offset Decorate took off.
        foreach (Transform tr in root)
        {
            var mesh = tr.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null) continue;
            var at = tr.localPosition + tr.localRotation * Vector3.Scale(mesh.bounds.center, tr.localScale);
            // Based on the x scale only; Decorate's mirror flips a negative scale, hence the
            // absolute value.
            var radius = mesh.bounds.extents.magnitude * Mathf.Abs(tr.localScale.x) * 0.55f;
            list.Add((at, radius));
        }
        return list;
    }

    /// A small looping stream of motes around each seed, drawn with the drop's own particle material.
    private static void Sparkle(Transform seeds, GameObject item, Tier tier)
    {
        var emitter = item != null ? item.GetComponent<ParticleSystem>() : null;
        if (seeds == null || emitter == null) return;
        foreach (Transform tr in seeds)
        {
            var mesh = tr.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null) continue;
            var holder = new GameObject("BrasaVo_seed_sparkle");
            holder.transform.SetParent(seeds, false);
            holder.transform.localPosition = tr.localPosition + tr.localRotation * Vector3.Scale(mesh.bounds.center, tr.localScale);
            var system = holder.AddComponent<ParticleSystem>();
            // Must be read from the item's emitter before the Stop call;
            // AddComponent<ParticleSystem> already added the renderer being set.
            system.GetComponent<ParticleSystemRenderer>().sharedMaterial =
                emitter.GetComponent<ParticleSystemRenderer>().sharedMaterial;
            // Stopped and cleared straight away so the loop settings below apply from the next
            // play, not to particles already out.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = system.main;
            main.loop = true;
            main.playOnAwake = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.02f, 0.12f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.12f);
            main.startColor = new Color(tier.Glow.r, tier.Glow.g, tier.Glow.b, 0.9f);
            // World space lets the motes trail behind instead of moving with the portal.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 20;
            var emission = system.emission;
            emission.rateOverTime = 6f;
            var shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            // Slightly smaller than the 0.55 radius Seeds gives the vines, so the motes stay close
            // on the seed.
            shape.radius = mesh.bounds.extents.magnitude * Mathf.Abs(tr.localScale.x) * 0.5f;
        }
    }

    /// The Elder's head on this portal, made from the trophy's own meshes with the head's
    /// emission dimmed, scaled and set on the top of the ring.
    private static void ElderHead(GameObject prefab, GameObject trophy)
    {
        var attach = trophy != null ? trophy.transform.Find("attach") : null;
        if (attach == null)
        {
            Plugin.Log.LogWarning("No Elder's head (TrophyTheElder/attach) to set on the Elder Portal");
            return;
        }
        var root = prefab.transform.Find("New") ?? prefab.transform;
        // A one-element array indexed at once; the result is just the new transform.
        var made = new Transform[] { new GameObject("BrasaVo_elder_head").transform }[0];
        made.SetParent(root, false);
        var bounds = default(Bounds);
        var found = false;
        foreach (var piece in attach.GetComponentsInChildren<MeshRenderer>(true))
        {
            var src = piece.GetComponent<MeshFilter>()?.sharedMesh;
            if (src == null) continue;
            var part = new GameObject(piece.name);
            part.transform.SetParent(made, false);
            // Each part's transform relative to "attach", so the head keeps its layout wherever it
            // is parented.
            var m = attach.worldToLocalMatrix * piece.transform.localToWorldMatrix;
            part.transform.localPosition = m.GetColumn(3);
            // Rotation is rebuilt from the matrix's forward and up columns and scale from column
            // lengths; shear in the source would be lost.
            part.transform.localRotation = Quaternion.LookRotation(m.GetColumn(2), m.GetColumn(1));
            part.transform.localScale = new Vector3(m.GetColumn(0).magnitude, m.GetColumn(1).magnitude, m.GetColumn(2).magnitude);
            part.AddComponent<MeshFilter>().sharedMesh = src;
            var mine = part.AddComponent<MeshRenderer>();
            mine.sharedMaterials = piece.name == "head"
                ? piece.sharedMaterials.Select(mat =>
                {
                    if (mat == null || !mat.HasProperty("_EmissionColor")) return mat;
                    var calm = new Material(mat) { name = mat.name + "_BrasaVo_calm" };
                    // The head's emission drops to 15% of the trophy's.
                    calm.SetColor("_EmissionColor", mat.GetColor("_EmissionColor") * 0.15f);
                    return calm;
                }).ToArray()
                : piece.sharedMaterials;
            mine.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            if (piece.name == "head")
            {
                // Bounds come from the "head" piece only, so the whole group is sized so that
                // piece is one unit tall.
                bounds = GeometryUtility.CalculateBounds(src.vertices, m);
                found = true;
            }
        }
        // With no "head" piece the parts are left at their trophy size and position under the
        // ring.
        if (!found) return;
        // Height is clamped at 0.01, so a flat head scales by at most 100.
        var scale = 1f / Mathf.Max(bounds.size.y, 0.01f);
        // Ring top by default: centre y 1.45 plus 1.35 gives 2.8.
        var ringPos = RingCentre + new Vector3(0f, RingY, 0f);
        var surface = Reshape.SurfaceOf(Tiers.ByPrefab(prefab.name));
        // Searching from 0.6 above the ring top finds the reshaped surface's top where the tier
        // has one.
        if (surface != null && surface.Closest(ringPos + Vector3.up * 0.6f, out var at, out _))
            ringPos = at;
        made.localScale = Vector3.one * scale;
        // Places the head's bottom centre, scaled, 0.3 below and 0.28 forward of the ring top.
        made.localPosition = ringPos + new Vector3(0f, -0.3f, 0.28f)
            - Vector3.Scale(new Vector3(bounds.center.x, bounds.min.y, bounds.center.z), made.localScale);
        Plugin.Log.LogInfo($"Elder Portal: head {bounds.size} at {made.localPosition}, scale {scale:0.00}, ring top {ringPos}");
    }

    /// A lord's skull, and a smaller one either side of it.
    private static IEnumerable<Spot> Skulls()
    {
        yield return Spot.Set(90f, 0.62f, 0.27f, Vector3.zero);
        yield return Spot.Set(28f, 0.42f, 0.27f, new Vector3(0f, 0f, -25f));
        yield return Spot.Set(152f, 0.42f, 0.27f, new Vector3(0f, 0f, 25f));
    }

    /// A single head at the top of the ring.
    private static IEnumerable<Spot> Head()
    {
        yield return Spot.Set(90f, 0.95f, 0.18f, Vector3.zero);
    }

    /// Where each tier's biome material sits around the ring (see <see cref="Decorate"/>).
    private static IEnumerable<Spot> Layout(Tier tier)
    {
        if (tier.Yggdrasil)
        {
            // Fixed seeds keep each tier's decoration the same on every machine and every load.
            var eitr = new System.Random(5);
            foreach (var band in new float[] { 52f, 70f, 110f, 128f })
                yield return new Spot(band + Ex(-6f, 6f, eitr), 0.1f, (eitr.NextDouble() < 0.5 ? -1f : 1f) * 0.24f,
                    Ex(0.1f, 0.17f, eitr), true, sink: -0.3f);
            foreach (var spine in new float[] { 35f, 150f })
                yield return new Spot(spine + Ex(-5f, 5f, eitr), 0.2f, Ex(-0.08f, 0.08f, eitr), Ex(0.12f, 0.2f, eitr), false, sink: -0.35f);
        }
        else switch (tier.Level)
            {
                case 1:
                    // Thirteen spots from -46 to 218 degrees in 22 degree steps.
                    for (var angle = -46f; angle <= 226f; angle += 22f)
                        yield return new Spot(angle, 0.1f, 0.24f, 1.08f, true, 5f, sink: 0.12f);
                    yield return new Spot(90f, 0.05f, 0.22f, 0.95f, true);
                    break;

                case 2:
                    var cold = new System.Random(2);
                    // Step of 15 to 23 degrees; with seed 2 the count is the same on every run.
                    for (var angle = -14f; angle <= 194f; angle += 15f + (float)cold.NextDouble() * 8f)
                        yield return new Spot(angle, 0.22f, ((float)cold.NextDouble() - 0.5f) * 0.12f,
                            0.38f + (float)cold.NextDouble() * 0.22f, false, sink: -0.18f);
                    break;

                case 3:
                    break;

                case 5:
                    foreach (var (angle, lift, size) in new[]
                    {
                        (-30f, 0.14f, 0.85f), (12f, -0.12f, 0.75f), (48f, 0.16f, 0.7f),
                        (132f, -0.14f, 0.7f), (168f, 0.12f, 0.75f), (210f, -0.14f, 0.85f),
                    })
                        yield return new Spot(angle, 0.2f, lift, size, false, 20f, wobble: 25f, sink: -0.22f);
                    break;

                default:
                    var scales = new System.Random(4);
                    foreach (var forward in new float[] { -1f, 1f })
                        for (var angle = -64f + (forward < 0 ? 0f : 6f); angle <= 244f;
                            angle += Ex(9f, 16f, scales))
                        {
                            // A gap of 78–102 degrees keeps the top of the ring clear for the Head
                            // spot.
                            if (angle is > 78f and < 102f) continue;
                            yield return new Spot(angle, 0.15f, forward * 0.05f, Ex(0.3f, 0.5f, scales),
                                false, Ex(-10f, 10f, scales), Ex(-30f, -14f, scales), 12f, 0.02f);
                        }
                    break;
            }
    }

    /// Copies of the item's largest model set around the ring at each spot, met to the
    /// tier's reshaped surface where there is one.
    private static void Decorate(GameObject prefab, Tier tier, GameObject item, IEnumerable<Spot> spots)
    {
        if (item == null) return;
        // Meshes of 24 vertices or fewer are skipped so that simple boxes and colliders are not
        // picked as the model.
        var mesh = item.GetComponentsInChildren<MeshRenderer>(true)
            .Where(r => r.GetComponent<MeshFilter>()?.sharedMesh != null)
            .Where(r => r.GetComponent<MeshFilter>().sharedMesh.vertexCount > 24)
            .OrderByDescending(r => r.GetComponent<MeshFilter>().sharedMesh.bounds.size.sqrMagnitude)
            .FirstOrDefault();
        if (mesh == null)
        {
            Plugin.Log.LogWarning($"{tier.Prefab}: {item.name} has no model to decorate with");
            return;
        }

        var src = mesh.GetComponent<MeshFilter>().sharedMesh;
        var size = src.bounds.size;
        // Index of the longest side; ties go to x then y.
        var long_ = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
        var thick = size.x <= size.y && size.x <= size.z ? 0 : size.y <= size.z ? 1 : 2;
        // If all sides are equal both picks are the same axis, and thickness moves to the next one
        // so along and up differ.
        if (thick == long_) thick = (long_ + 1) % 3;
        var along = Vector3.zero;
        var up = Vector3.zero;
        along[long_] = 1f;
        up[thick] = 1f;
        var length = size[long_];
        var root = prefab.transform.Find("New") ?? prefab.transform;
        // The third axis index, since the three indices always add up to 3.
        var depth = 3 - long_ - thick;
        var holder = new GameObject("BrasaVo_decoration_" + item.name).transform;
        holder.SetParent(root, false);
        // Seeded by level, so the wobble is repeatable per tier.
        var rng = new System.Random(tier.Level);
        var door = Reshape.SurfaceOf(tier);

        foreach (var spot in spots)
        {
            var a = spot.Angle * Mathf.Deg2Rad;
            // Point on an ellipse with half-widths 1.3 and 1.35 around the centre; angle 90 gives
            // (0, 2.8, 0).
            var ringPoint = RingCentre + new Vector3(Mathf.Cos(a) * RingX, Mathf.Sin(a) * RingY, 0f);
            // The ellipse normal at that point, not the direction from the centre; on a circle the
            // two would match.
            var radial = new Vector3(Mathf.Cos(a) / RingX, Mathf.Sin(a) / RingY, 0f).normalized;
            var lateral = new Vector3(-radial.y, radial.x, 0f);
            var position = ringPoint + radial * spot.Out + Vector3.forward * spot.Forward;
            // The longest side becomes spot.Size units long.
            var dimension = spot.Size / length;
            var axis = spot.Along ? Vector3.forward * Mathf.Sign(spot.Forward) : radial;
            var flip = Vector3.one;
            // Turns the model's long axis to forward and thickness axis to up before the spot's
            // own rotation.
            var fit = Quaternion.Inverse(Quaternion.LookRotation(along, up));
            Quaternion rotation;
            if (spot.Fixed)
            {
                // The spot's own turn; no fit, its own axes fix the roll (see Spot.Set).
                fit = Quaternion.identity;
                rotation = Quaternion.Euler(spot.Euler);
                // 1.4 times size over the diagonal; Size 0.62 on a model with diagonal 1 gives
                // 0.87.
                dimension = spot.Size / size.magnitude * 1.4f;
                if (door != null && door.Closest(position + Vector3.up * 0.6f, out var fitted, out _))
                    position = fitted + Vector3.up * (src.bounds.extents.y * dimension * 0.2f) + Vector3.forward * spot.Forward;
            }
            else if (spot.Radial)
            {
                // Turned out of the face like a spike, along the ring's own radius.
                var stem = Quaternion.AngleAxis(spot.Tilt, Vector3.forward) * radial;
                if (spot.Back > 0f)
                {
                    stem = Vector3.Slerp(stem, Vector3.back, spot.Back);
                    stem = stem.normalized;
                }
                rotation = Quaternion.LookRotation(stem, spot.Back > 0f ? Vector3.right : Vector3.forward);
                if (door != null && door.Closest(position + radial * 0.5f, out var at, out _))
                    position = at + stem * (spot.Size * 0.25f) + Vector3.forward * spot.Forward;
                if (spot.Mirror)
                    flip[depth] = -1f;
            }
            else if (spot.Along)
            {
                // A spot pushed less than 0.15 to either face lies along the radius instead of
                // front or back.
                if (Mathf.Abs(spot.Forward) < 0.15f) axis = radial;
                var surfaceNormal = axis;
                if (door != null && door.Closest(position + axis * 0.5f, out var hit, out var normal))
                {
                    surfaceNormal = normal;
                    // Sink scales the thickness offset; negative values bury the piece into the
                    // surface.
                    position = hit + normal * (size[thick] * dimension * spot.Sink);
                }
                var runsWith = Mathf.Abs(spot.Forward) < 0.15f ? radial : surfaceNormal;
                var grain = Quaternion.AngleAxis(spot.Twist, runsWith);
                var ear = Vector3.ProjectOnPlane(lateral, runsWith);
                rotation = grain * Quaternion.LookRotation(ear.normalized, runsWith);
            }
            else
            {
                rotation = Quaternion.AngleAxis(spot.Lift, Vector3.forward)
                         * Quaternion.AngleAxis(spot.Twist + ((float)rng.NextDouble() * 2f - 1f) * spot.Wobble, radial)
                         * Quaternion.LookRotation(lateral, radial);
                if (door != null && door.Closest(position + radial * 0.5f, out var onSurface, out _))
                    position = onSurface + radial * (size[thick] * dimension * spot.Sink);
            }

            var child = new GameObject(item.name);
            child.transform.SetParent(holder, false);
            child.transform.localPosition = position;
            child.transform.localRotation = rotation * fit;
            child.transform.localScale = flip * dimension;
            // The model's own centre goes on the spot.
            child.transform.localPosition -= child.transform.localRotation * Vector3.Scale(src.bounds.center, child.transform.localScale);

            child.AddComponent<MeshFilter>().sharedMesh = src;
            var mine = child.AddComponent<MeshRenderer>();
            mine.sharedMaterials = mesh.sharedMaterials;
            mine.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        }
    }

    /// The ring takes the world-tree root's own material, and the portal's marks become a
    /// separate additive layer over it, driven by RuneGlow.
    private static void WorldTree(GameObject prefab, Func<string, GameObject> find)
    {
        var source = find("YggdrasilRoot")?.GetComponentsInChildren<MeshRenderer>(true)
            .Select(x => x.sharedMaterial).FirstOrDefault(m => m != null && m.shader.name.Contains("Yggdrasil"));
        // Shader.Find can miss a shader not included in the build; a shader already loaded is then
        // found by name.
        var flat = Shader.Find("Legacy Shaders/Particles/Additive")
            ?? Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(sh => sh.name == "Legacy Shaders/Particles/Additive");
        var ring = prefab.transform.Find("New/small_portal")?.GetComponent<MeshRenderer>();
        if (source == null || ring == null)
        {
            Plugin.Log.LogWarning($"No world-tree root in the game for {prefab.name}");
            return;
        }

        var mark = ring.sharedMaterial.HasProperty("_EmissionMap") ? ring.sharedMaterial.GetTexture("_EmissionMap") : null;
        // The marks are read before the world-tree material replaces the ring's.
        ring.sharedMaterial = new Material(source) { name = source.name + "_portal" };

        if (mark == null || flat == null) return;
        var holder = new GameObject("BrasaVo_marks");
        holder.transform.SetParent(ring.transform, false);
        // A copy, so setting vertex colours does not change the wood portal's shared mesh.
        var mesh = UnityEngine.Object.Instantiate(ring.GetComponent<MeshFilter>().sharedMesh);
        mesh.name = "BrasaVo_portal_marks";
        var colors = new Color[mesh.vertexCount];
        for (var i = 0; i < colors.Length; i++) colors[i] = Color.white;
        mesh.colors = colors;
        holder.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mine = holder.AddComponent<MeshRenderer>();
        mine.sharedMaterial = new Material(flat) { name = "BrasaVo_portal_marks", mainTexture = mark };
        // Starts black, so the marks show nothing until RuneGlow sets the tint.
        mine.sharedMaterial.SetColor("_TintColor", Color.black);
        mine.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // Scaled 0.8% larger so the additive layer sits just over the ring and does not z-fight
        // it.
        holder.transform.localScale = Vector3.one * 1.008f;
        holder.AddComponent<RuneGlow>();
    }

    /// The ring's material takes the texture and normal map of a tree's bark, with a tint.
    private static void Bark(GameObject prefab, Func<string, GameObject> find, string source, Color tint)
    {
        var donor = find(source)?.GetComponentsInChildren<MeshRenderer>(true)
            .Select(r => r.sharedMaterial).FirstOrDefault(m => m != null && m.mainTexture != null);
        var target = prefab.transform.Find("New/small_portal")?.GetComponent<MeshRenderer>();
        if (donor == null || target == null)
        {
            Plugin.Log.LogWarning($"No bark on {source} in the game for {prefab.name}");
            return;
        }

        var mine = new Material(target.sharedMaterial) { name = target.sharedMaterial.name + "_" + source };
        mine.mainTexture = donor.mainTexture;
        mine.color = tint;
        // Normal map is copied only when both materials have one.
        if (donor.HasProperty("_BumpMap") && mine.HasProperty("_BumpMap"))
            mine.SetTexture("_BumpMap", donor.GetTexture("_BumpMap"));
        target.sharedMaterial = mine;
    }

    /// A textured material whose name says bark or trunk.
    internal static bool IsBark(Material m) =>
        m != null && m.mainTexture != null &&
        (m.name.IndexOf("bark", StringComparison.OrdinalIgnoreCase) >= 0
         || m.name.IndexOf("trunk", StringComparison.OrdinalIgnoreCase) >= 0);

    private static Material FindBark(Func<string, GameObject> find, string prefab, string hint)
    {
        var donor = find(prefab)?.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials)
            .FirstOrDefault(IsBark);
        // Otherwise the shortest-named loaded bark material whose name holds the hint.
        donor ??= Resources.FindObjectsOfTypeAll<Material>().Where(IsBark)
                     .Where(m => m.name.IndexOf(hint, StringComparison.OrdinalIgnoreCase) >= 0)
                     .OrderBy(m => m.name.Length).FirstOrDefault();
        return donor;
    }

    /// Bark from several sources averaged into one texture, each sampled at its own tiling
    /// and offset, and set on the ring with a tint.
    private static void BarkBlend(GameObject prefab, Func<string, GameObject> find,
        (string prefab, string hint)[] sources, Color tint)
    {
        var small = prefab.transform.Find("New/small_portal")?.GetComponent<MeshRenderer>();
        var donors = sources.Select(s => FindBark(find, s.prefab, s.hint)).ToArray();
        if (small == null || donors.Any(b => b == null))
        {
            Plugin.Log.LogWarning($"No {string.Join("/", sources.Select(s => s.hint))} bark in the game for {prefab.name}");
            return;
        }

        Plugin.Log.LogInfo($"{prefab.name}: bark from {string.Join(", ", donors.Select(b => b.name + "/" + b.mainTexture.name))}");
        // Repaint.Readable is used because GetPixelBilinear needs pixels on the CPU.
        var readable = donors.Select(b => Repaint.Readable(b.mainTexture)).ToArray();
        var light = new Color[1024 * 1024];
        for (var y = 0; y < 1024; y++)
            for (var x = 0; x < 1024; x++)
            {
                var u = (x + 0.5f) / 1024f;
                var v = (y + 0.5f) / 1024f;
                var colour = Color.black;
                for (var i = 0; i < readable.Length; i++)
                {
                    var tiling = donors[i].mainTextureScale;
                    var offset = donors[i].mainTextureOffset;
                    // Each donor is sampled at twice its own tiling, so the new texture, shown at
                    // tiling 1, repeats the bark twice.
                    colour += readable[i].GetPixelBilinear(u * tiling.x * 2f + offset.x, v * tiling.y * 2f + offset.y)
                        / readable.Length;
                }
                colour.a = 1f;
                light[y * 1024 + x] = colour;
            }

        var dome = new Texture2D(1024, 1024, TextureFormat.RGBA32, true)
        {
            name = prefab.name + "_bark",
            wrapMode = TextureWrapMode.Repeat,
        };
        dome.SetPixels(light);
        // Mipmaps are rebuilt and the texture made no longer readable, freeing its CPU copy.
        dome.Apply(true, true);

        var made = new Material(small.sharedMaterial)
        {
            name = small.sharedMaterial.name + "_blend",
            mainTexture = dome,
            mainTextureScale = Vector2.one,
            mainTextureOffset = Vector2.zero,
            color = tint,
        };
        small.sharedMaterial = made;
    }

    public static void Register(ZNetScene scene)
    {
        if (!Build(scene.GetPrefab(SourcePrefab), scene.GetPrefab)) return;
        // m_namedPrefabs is private, so it is reached by reflection; lookup by hash needs the
        // clones in it.
        var named = Traverse.Create(scene).Field("m_namedPrefabs").GetValue<Dictionary<int, GameObject>>();
        foreach (var prefab in Prefabs)
        {
            // Checked first, so calling Register again does not add duplicates.
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            named[prefab.name.GetStableHashCode()] = prefab;
        }
        if (ObjectDB.instance != null) Register(ObjectDB.instance);
    }

    public static void Register(ObjectDB db)
    {
        // An ObjectDB with no items is one that has not loaded yet; it is skipped.
        if (db == null || db.m_items == null || db.m_items.Count == 0) return;
        var table = db.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
        var source = table?.m_pieces.FirstOrDefault(p => p != null && p.name == SourcePrefab);
        if (source == null || ZNetScene.instance == null || !Build(source, ZNetScene.instance.GetPrefab)) return;
        var index = table.m_pieces.IndexOf(source);
        foreach (var tier in Tiers.All)
        {
            var prefab = Built[tier.Prefab];
            // A piece already in the table just moves the insert point, so tiers keep menu order
            // after the wood portal across repeated calls.
            if (table.m_pieces.Contains(prefab)) index = table.m_pieces.IndexOf(prefab);
            else table.m_pieces.Insert(++index, prefab);
        }
    }

    public static void Register(Game game)
    {
        foreach (var tier in Tiers.All)
        {
            var hash = tier.Prefab.GetStableHashCode();
            // Lets the game treat the new pieces as portals; duplicates are skipped.
            if (!game.PortalPrefabHash.Contains(hash)) game.PortalPrefabHash.Add(hash);
        }
    }
}
