/*
 * Adds decorations to portal prefabs. Glowing makes one tinted, emissive copy of each distinct
 * material under a root. ElderHead copies the trophy's mesh pieces under its attach point into a
 * new child and dims the head's emission. It then scales the group so the head is one unit tall
 * and sets it on the ring top, using a nearby surface point when one is found.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace BrasaVo.ProgressivePortals;

public static partial class PortalPrefabs
{
    /// Tints the seeds' materials towards the portal's glow and lets them emit it.
    private static void Glowing(Transform root, Tier tier)
    {
        if (root == null) return;
        // One copy per source material, so renderers that shared a material still share its copy.
        var made = new Dictionary<Material, Material>();
        foreach (var mesh in root.GetComponentsInChildren<MeshRenderer>(true))
            mesh.sharedMaterials = mesh.sharedMaterials.Select(m =>
            {
                // Empty slots stay empty, which keeps each submesh matched to its material.
                if (m == null) return null;
                if (!made.TryGetValue(m, out var mine))
                {
                    mine = new Material(m) { name = m.name + "_" + tier.Prefab };
                    // The colour moves 35% of the way toward the glow; white with a red glow
                    // (1,0,0) becomes (1,0.65,0.65).
                    mine.color = Color.Lerp(m.color, tier.Glow, 0.35f);
                    if (mine.HasProperty("_EmissionColor"))
                    {
                        mine.EnableKeyword("_EMISSION");
                        mine.SetColor("_EmissionColor", tier.Glow * 1.6f);
                    }
                    made[m] = mine;
                }
                return mine;
            }).ToArray();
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
        var made = new GameObject("BrasaVo_elder_head").transform;
        made.SetParent(root, false);
        var bounds = default(Bounds);
        var found = false;
        foreach (var piece in attach.GetComponentsInChildren<MeshRenderer>(true))
        {
            var src = piece.GetComponent<MeshFilter>()?.sharedMesh;
            if (src == null) continue;
            var part = new GameObject(piece.name);
            part.transform.SetParent(made, false);
            // Maps the piece's local space into attach space, so each copy keeps its pose relative
            // to the attach point.
            var m = attach.worldToLocalMatrix * piece.transform.localToWorldMatrix;
            part.transform.localPosition = m.GetColumn(3);
            part.transform.localRotation = Quaternion.LookRotation(m.GetColumn(2), m.GetColumn(1));
            // Scale is read from the lengths of the matrix columns; rotation comes from its
            // forward and up columns.
            part.transform.localScale = new Vector3(m.GetColumn(0).magnitude, m.GetColumn(1).magnitude, m.GetColumn(2).magnitude);
            part.AddComponent<MeshFilter>().sharedMesh = src;
            var mine = part.AddComponent<MeshRenderer>();
            mine.sharedMaterials = piece.name == "head"
                ? piece.sharedMaterials.Select(mat =>
                {
                    if (mat == null || !mat.HasProperty("_EmissionColor")) return mat;
                    var calm = new Material(mat) { name = mat.name + "_BrasaVo_calm" };
                    // Keeps 15% of the head's emission.
                    calm.SetColor("_EmissionColor", mat.GetColor("_EmissionColor") * 0.15f);
                    return calm;
                }).ToArray()
                : piece.sharedMaterials;
            mine.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            if (piece.name == "head")
            {
                // Bounds are in attach space because the vertices pass through m; if several
                // pieces are named head, the last one wins.
                bounds = GeometryUtility.CalculateBounds(src.vertices, m);
                found = true;
            }
        }
        if (!found) return;
        // A head 0.5 tall gives scale 2; the 0.01 floor caps the scale at 100 for a flat mesh.
        var scale = 1f / Mathf.Max(bounds.size.y, 0.01f);
        var ringPos = RingCentre + new Vector3(0f, RingY, 0f);
        var surface = Reshape.SurfaceOf(Tiers.ByPrefab(prefab.name));
        if (surface != null && surface.Closest(ringPos + Vector3.up * 0.6f, out var at, out _))
            ringPos = at;
        made.localScale = Vector3.one * scale;
        made.localPosition = ringPos + new Vector3(0f, -0.3f, 0.28f)
            - Vector3.Scale(new Vector3(bounds.center.x, bounds.min.y, bounds.center.z), made.localScale);
        Plugin.Log.LogInfo($"Elder Portal: head {bounds.size} at {made.localPosition}, scale {scale:0.00}, ring top {ringPos}");
    }
}
