using System.Collections.Generic;
using HarmonyLib;
using BrasaVo.Core;

namespace BrasaVo.ProgressivePortals
{
    public static class TeleportRules
    {
        /// Whether Hildir's chests count as allowed for the tiers that name one.
        public static Setting<bool> HildirChests;

        /// The tier of the portal whose update or teleport is running, if any.
        private static Tier _asking;

        /// What each portal takes, token by token; built once a portal first asks.
        private static readonly Dictionary<string, HashSet<string>> Allowed =
            new Dictionary<string, HashSet<string>>();

        public static Tier TierOf(TeleportWorld portal)
        {
            BiomePortal tagged = portal ? portal.GetComponent<BiomePortal>() : null;
            return tagged ? Tiers.ByPrefab(tagged.m_tier) : null;
        }

        public static bool Allows(Tier tier, ItemDrop.ItemData item)
        {
            if (item.m_shared.m_teleportable) return true;

            // A missing setting counts as off, so chests are refused until the setting is bound.
            bool hildir = HildirChests is not null && HildirChests.Value;
            // The cache key includes the Hildir flag, so toggling the setting builds a second set
            // instead of reusing a stale one.
            string key = tier.Prefab + (hildir ? "+hildir" : "");
            if (!Allowed.TryGetValue(key, out HashSet<string> allowed))
                Allowed[key] = allowed = Tiers.Allowed(tier, hildir);

            // Items are matched by their drop prefab name; an item without one is never allowed.
            string token = item.m_dropPrefab ? item.m_dropPrefab.name : null;
            return token != null && allowed.Contains(token);
        }

        /// Nothing of tool tier 1000 or more ever travels; with the world's
        /// teleport-all key everything else does; otherwise every item must be
        /// allowed by the tier that asked.
        public static bool IsTeleportable(Inventory inventory, Tier tier)
        {
            // This check comes before the teleport-all key, so such items stay blocked even when
            // that key is set.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                if (item.m_shared.m_toolTier >= 1000) return false;

            if (ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll))
                return true;

            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                if (!Allows(tier, item)) return false;
            return true;
        }

        /// The portal's tier is the one asking while it updates.
        [HarmonyPatch(typeof(TeleportWorld), "UpdatePortal")]
        public static class UpdatePortal
        {
            /// <summary>
            /// Only the portal being updated or used is asking; a portal without a tier mark sets
            /// null, leaving vanilla rules in force.
            /// </summary>
            private static void Prefix(TeleportWorld __instance) =>
                _asking = TierOf(__instance);
            /// <summary>
            /// A finalizer runs even when the original throws, so the asking tier never outlives
            /// the call.
            /// </summary>
            private static void Finalizer() => _asking = null;
        }

        /// The portal's tier is the one asking while it teleports.
        [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
        public static class Teleport
        {
            private static void Prefix(TeleportWorld __instance) =>
                _asking = TierOf(__instance);
            private static void Finalizer() => _asking = null;
        }

        [HarmonyPatch(typeof(Inventory), "IsTeleportable")]
        public static class InventoryIsTeleportable
        {
            /// <summary>
            /// __0 is the game's own bypass flag; when it is true, or no portal is asking, the
            /// original check runs unchanged.
            /// </summary>
            private static bool Prefix(Inventory __instance, bool __0, ref bool __result)
            {
                if (_asking == null || __0) return true;
                __result = IsTeleportable(__instance, _asking);
                return false;
            }
        }

        /// What the portal says about itself: named for the tier, not a bare "Portal".
        [HarmonyPatch(typeof(TeleportWorld), "GetHoverText")]
        public static class HoverText
        {
            private static void Postfix(TeleportWorld __instance, ref string __result)
            {
                Tier tier = TierOf(__instance);
                if (tier == null || Localization.instance == null) return;

                string portal = Localization.instance.Localize("$piece_portal");
                // Only a text that starts with the localized portal name is rewritten; anything
                // else is left as the game built it.
                if (__result.StartsWith(portal))
                    __result = Localization.instance.Localize(tier.NameToken)
                               + __result.Substring(portal.Length);
            }
        }
    }
}
