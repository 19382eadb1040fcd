/*
 * Harmony patches that keep portals paired only with portals of the same prefab while the
 * SameTypeOnly setting is on or unset. Before the game pairs portals, PartMixed cuts every
 * existing link whose two ends are different prefabs. SameTypeSearch then replaces the game's
 * search for a free partner, so new links also need a matching prefab.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BrasaVo.ProgressivePortals
{
    public static class Pairing
    {
        public static Core.Setting<bool> SameTypeOnly;

        /// <summary>
        /// A null setting counts as on, so the rule holds even before the setting is bound.
        /// </summary>
        private static bool On => SameTypeOnly == null || SameTypeOnly.Value;

        public static bool SameType(ZDO a, ZDO b) => a != null && b != null && a.GetPrefab() == b.GetPrefab();

        /// <summary>
        /// Both game methods are found by reflection; if SetConnection is not found, PartMixed does
        /// nothing.
        /// </summary>
        private static readonly MethodInfo SetConnection =
            AccessTools.Method(typeof(Game), "SetConnection", new[] { typeof(ZDO), typeof(ZDOID), typeof(bool) });
        private static readonly MethodInfo IsConnecting =
            AccessTools.Method(typeof(Game), "IsCurrentlyConnectingPortal", new[] { typeof(ZDO) });

        [HarmonyPatch(typeof(Game), "ConnectPortals")]
        public static class PartMixed
        {
            private static void Prefix(Game __instance)
            {
                if (!On || SetConnection == null) return;
                // A link is cleared only if the peer object can be loaded and is of a different
                // prefab. A link to an object that cannot be loaded is kept.
                foreach (ZDO zdo in ZDOMan.instance.GetPortalList())
                {
                    ZDOID id = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                    if (id.IsNone()) continue;
                    ZDO peer = ZDOMan.instance.GetZDO(id);
                    if (peer != null && !SameType(zdo, peer))
                        SetConnection.Invoke(__instance, new object[] { zdo, ZDOID.None, false });
                }
            }
        }

        [HarmonyPatch(typeof(Game), "FindRandomUnconnectedPortal")]
        public static class SameTypeSearch
        {
            private static bool Prefix(Game __instance, List<ZDO> portals, ZDO skip, string tag, ref ZDO __result)
            {
                if (!On) return true;
                List<ZDO> matches = new List<ZDO>();
                foreach (ZDO candidate in portals)
                {
                    // A candidate must have the same tag and the same prefab as skip. If skip is
                    // null, SameType is false for every candidate, so the result is null.
                    if (candidate == skip || candidate.GetString(ZDOVars.s_tag, "") != tag || !SameType(candidate, skip))
                        continue;
                    if (candidate.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != ZDOID.None)
                        continue;
                    if (IsConnecting != null && (bool)IsConnecting.Invoke(__instance, new object[] { candidate }))
                        continue;
                    matches.Add(candidate);
                }
                // With three matches, Random.Range(0, 3) picks index 0, 1 or 2, because the upper
                // bound is excluded.
                __result = matches.Count == 0 ? null : matches[Random.Range(0, matches.Count)];
                // Returning false skips the game's own search, so __result is the final answer.
                return false;
            }
        }
    }
}
