using System;
using System.Linq;
using UnityEngine;

namespace BrasaVo.ProgressivePortals
{
    /// The portal's own standing effects, which Recolour does not reach, in the tier's colours.
    public static class Effects
    {
        public static void Apply(GameObject prefab, Tier tier, Func<string, GameObject> find)
        {
            var root = prefab.transform;
            // Recolour already did everything under the target-found effect.
            var found = prefab.GetComponent<TeleportWorld>()?.m_target_found?.transform;
            // Only effects the source portal has at the same place are its own; what the plug-in
            // added (falling tar and the like) keeps its look.
            var source = find(PortalPrefabs.SourcePrefab)?.transform;
            var effects = prefab.GetComponentsInChildren<ParticleSystem>(true).Select(p => p.transform)
                .Concat(prefab.GetComponentsInChildren<Light>(true).Select(l => l.transform))
                .Where(t => !Under(t, found) && !Under(found, t)
                            && (source == null || t == root || source.Find(Path(t, root)) != null))
                .Distinct().ToList();
            // RecolourEffect takes a whole subtree, so only the top-most roots are passed and
            // nothing is recoloured twice.
            foreach (var t in effects)
                if (!effects.Any(other => other != t && Under(t, other)))
                    PortalPrefabs.RecolourEffect(t, tier);
        }

        static bool Under(Transform t, Transform root)
        {
            for (; t != null; t = t.parent) if (t == root) return true;
            return false;
        }

        static string Path(Transform t, Transform root) => t.parent == root ? t.name : Path(t.parent, root) + "/" + t.name;
    }
}
