using System.Reflection;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using BrasaVo.Core;

// Portal pairing: while "Same type only" is on, a portal only ever pairs with a portal of the
// same prefab. Existing connections between different types are dropped before the game
// connects portals, and a new partner is picked at random from the free portals of the same
// type and tag.

namespace BrasaVo.ProgressivePortals
{
    public static class Pairing
    {
        // if on, or when no setting is bound, a portal only ever pairs with a portal of the *same* type.
        public static Setting<bool> SameTypeOnly;

        /// <summary>
        /// A missing setting counts as on, so pairing is restricted by default.
        /// </summary>
        private static bool On => SameTypeOnly == null || SameTypeOnly.Value;

        public static bool SameType(ZDO a, ZDO b) => a != null && b != null && a.GetPrefab() == b.GetPrefab();

        private static readonly MethodInfo SetConnection =
            AccessTools.Method(typeof(Game), "SetConnection", new[] { typeof(ZDO), typeof(ZDOID), typeof(bool) });
        private static readonly MethodInfo IsConnecting =
            AccessTools.Method(typeof(Game), "IsCurrentlyConnectingPortal", new[] { typeof(ZDO) });


        [HarmonyPatch(typeof(Game), "ConnectPortals")]
        public static class PartMixed
        {
            // runs before ConnectPortals(): drops every connection between portals of different types.
            private static void Prefix(Game __instance)
            {
                // Without SetConnection nothing can be cleared, so mixed links are kept.
                if (!On || SetConnection == null)
                    return;

                foreach (ZDO zdo in ZDOMan.instance.GetPortalList())
                {
                    ZDOID zdoid = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                    if (zdoid.IsNone())
                        continue;

                    ZDO zdo2 = ZDOMan.instance.GetZDO(zdoid);
                    // A partner whose ZDO can't be loaded is left alone, since its type can't be
                    // compared.
                    if (zdo2 != null && !SameType(zdo, zdo2))
                        SetConnection.Invoke(__instance, new object[] { zdo, ZDOID.None, false });
                }
            }
        }


        [HarmonyPatch(typeof(Game), "FindRandomUnconnectedPortal")]
        public static class SameTypeSearch
        {
            // off: the game's own search. on: a random free portal with the same tag and type.
            private static bool Prefix(Game __instance, List<ZDO> portals, ZDO skip, string tag,
                ref ZDO __result)
            {
                if (!On)
                    return true;
                var pool = new List<ZDO>();
                foreach (ZDO zdo in portals)
                {
                    // SameType is false when skip is null, so with no reference portal nothing
                    // qualifies.
                    if (zdo == skip || zdo.GetString(ZDOVars.s_tag, "") != tag || !SameType(zdo, skip))
                        continue;
                    if (zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != ZDOID.None)
                        continue;
                    // Portals the game is already in the middle of connecting are skipped. If the
                    // method can't be found, this check is dropped rather than failing.
                    if (IsConnecting != null && (bool)IsConnecting.Invoke(__instance, new object[] { zdo }))
                        continue;
                    pool.Add(zdo);
                }
                // Random.Range with int bounds excludes the upper bound, so the index stays within
                // 0..Count-1. An empty pool returns null, so the portal stays unconnected instead
                // of falling back to a portal of another type.
                __result = pool.Count == 0 ? null : pool[Random.Range(0, pool.Count)];
                // Returning false skips the game's own search, so the filtered pick is the only
                // result.
                return false;
            }
        }
    }
}
