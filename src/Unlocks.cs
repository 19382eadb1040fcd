using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using BrasaVo.Core;
using UnityEngine;

namespace BrasaVo.ProgressivePortals
{
    /// When "having the portal" comes true, and taking its recipe back while it
    /// has not been earned.
    public static class Unlocks
    {
        public static Setting<UnlockTrigger> Trigger;

        /// <summary>
        /// With no setting bound, boss kills decide.
        /// </summary>
        private static UnlockTrigger Now =>
            Trigger is null ? UnlockTrigger.BossKill : Trigger.Value;

        private static readonly AccessTools.FieldRef<Player, HashSet<string>>
            KnownRecipes = AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownRecipes");
        private static readonly System.Reflection.MethodInfo UpdateKnown =
            AccessTools.Method(typeof(Player), "UpdateKnownRecipesList");
        private static readonly System.Reflection.MethodInfo UpdateAvailable =
            AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");
        private static string _lastEarned;
        private static float _nextCheck;

        public static Tier TierOf(Piece piece)
        {
            BiomePortal p = piece != null ? piece.GetComponent<BiomePortal>() : null;
            return p != null ? Tiers.ByPrefab(p.m_tier) : null;
        }

        // ---- What earns it --------------------------------------------------

        /// Whether the profile records a kill of the tier's boss.
        public static bool TookPart(Tier tier)
        {
            PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            // Only the first stats entry is read; with no profile or stats, the boss counts as not
            // killed.
            Dictionary<string, float> stats = profile?.m_playerStats?[0]?.m_enemyStats?[0];
            // Boss is the localization key of the enemy, used here as the stats key.
            return stats != null && stats.TryGetValue(tier.Boss, out float killed)
                   && killed > 0f;
        }

        /// Whether the world key for the tier's trophy hanging on its stone is set.
        public static bool HeadHung(Tier tier) =>
            ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(tier.HeadKey);

        public static bool Earned(Tier tier)
        {
            switch (Now)
            {
                // Materials mode earns every tier at once.
                case UnlockTrigger.Materials: return true;
                case UnlockTrigger.BossHead:  return HeadHung(tier);
                default:                      return TookPart(tier);
            }
        }

        /// What the player is told to go and do, depending on what the trigger asks.
        public static string Needs(Tier tier)
        {
            string boss = Localization.instance.Localize(tier.Boss);
            string name = Localization.instance.Localize(tier.NameToken);
            string format = Localization.instance.Localize(
                Now == UnlockTrigger.BossHead ? "$brasavo_portals_needs_head" : "$brasavo_portals_needs_kill");
            // {0} is the portal name and {1} the boss name in both texts.
            return string.Format(format, name, boss);
        }

        // ---- Taking it back ------------------------------------------------

        /// A portal recipe that is known but not earned is taken back out.
        private static void TakeBackUnearned(Player player)
        {
            // Materials mode never takes a recipe back.
            if (Now == UnlockTrigger.Materials) return;

            HashSet<string> known = KnownRecipes(player);
            bool took = false;
            foreach (Tier tier in Tiers.All)
            {
                // Known recipes are keyed by the localization name token, so the "$"-prefixed form
                // must be used here.
                if (!known.Contains(tier.NameToken) || Earned(tier)) continue;

                known.Remove(tier.NameToken);
                took = true;
                Plugin.Log.LogInfo($"{tier.Prefab}: recipe taken back, not earned ({Now})");
                if (MessageHud.instance != null)
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, Needs(tier), 0, null, false, true);
            }
            // The pieces are rebuilt only when one of the recipes actually left.
            if (took) UpdateAvailable?.Invoke(player, null);
        }

        /// Every three seconds, checks which tiers are earned; the known recipes
        /// are re-read only when that answer changes.
        private static void Watch(Player player)
        {
            // Polled every 3 seconds rather than every frame, because Earned reads profile stats
            // and world keys.
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + 3f;

            // The trigger is part of the string, so changing the setting forces a refresh even
            // when the same tiers are earned. For example, "BossKill:BrasaVo_portal_elder".
            string earned = Now + ":" + string.Join(",",
                Tiers.All.Where(Earned).Select(t => t.Prefab));
            // The known list is rebuilt only when the result changes.
            if (earned == _lastEarned) return;

            _lastEarned = earned;
            // The rebuild runs the Forget postfix, which then removes any unearned recipes again.
            UpdateKnown?.Invoke(player, null);
        }

        // ---- Known ----------------------------------------------------------

        /// A portal piece counts as known only while its tier is earned.
        [HarmonyPatch(typeof(Player), "HaveRequirements", new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        public static class Known
        {
            private static bool Prefix(Piece piece, Player.RequirementMode mode, ref bool __result)
            {
                // Only the "is known" question is replaced; owning the materials is still checked
                // by the game.
                if (mode != Player.RequirementMode.IsKnown
                    || Now == UnlockTrigger.Materials) return true;

                Tier tier = TierOf(piece);
                if (tier == null) return true;

                __result = Earned(tier);
                return false;
            }
        }

        /// After the known recipes are rebuilt, unearned portals are taken back out.
        [HarmonyPatch(typeof(Player), "UpdateKnownRecipesList")]
        public static class Forget
        {
            private static void Postfix(Player __instance)
            {
                // Only the local player's recipes are trimmed, so other player objects are left as
                // they are.
                if (__instance == Player.m_localPlayer) TakeBackUnearned(__instance);
            }
        }

        /// The local player keeps watching whether what is earned has changed.
        [HarmonyPatch(typeof(Player), "Update")]
        public static class Watching
        {
            private static void Postfix(Player __instance)
            {
                if (__instance == Player.m_localPlayer) Watch(__instance);
            }
        }

        /// When a boss stone activates, the world key of each tier whose trophy it
        /// takes is set.
        [HarmonyPatch(typeof(BossStone), "SetActivated")]
        public static class HeadOnStone
        {
            private static void Postfix(BossStone __instance, bool active)
            {
                if (!active || __instance.m_itemStand == null
                    || ZoneSystem.instance == null) return;

                // Every trophy that the stand accepts is matched, so a stone taking several heads
                // can set several keys.
                foreach (ItemDrop head in __instance.m_itemStand.m_supportedItems)
                {
                    Tier tier = head != null ? Tiers.All.FirstOrDefault(t => t.Trophy == head.name) : null;
                    // A key that is already set is skipped, so activating again does not log
                    // twice.
                    if (tier == null || HeadHung(tier)) continue;

                    ZoneSystem.instance.SetGlobalKey(tier.HeadKey);
                    Plugin.Log.LogInfo($"{tier.Prefab}: {head.name} hangs on its stone");
                }
            }
        }
    }

    /// What earns a portal: killing its boss, hanging its trophy, or nothing but
    /// its materials.
    public enum UnlockTrigger { BossKill, BossHead, Materials }
}
