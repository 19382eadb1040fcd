/*
 * Holds the five portal tiers as static data and works out, for any tier, which item prefab names
 * its portals let through. Tiers are ranked by Chain, and a tier also lets through the items of
 * every tier ranked at or below it. When asked, it also lets through those tiers' Hildir chests.
 * ByPrefab turns a BiomePortal's tier name back into its Tier. TeleportRules caches the result of
 * Allowed under the prefab name plus the Hildir flag.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BrasaVo.ProgressivePortals
{
    /// One portal per boss; keeping its boss out means simply not adding it here.
    public static class Tiers
    {
        /// <summary>
        /// Array order is not Chain order: the elder tier comes first and bone second. Allowed
        /// filters by Chain rather than by position, so reordering entries changes only the order
        /// in which callers iterating All meet the tiers.
        /// </summary>
        public static readonly Tier[] All =
        {
            new Tier
            {
                // Level and Chain are separate numbers: here Level is 5 while Chain is 1. Only
                // Chain decides what passes through, in Allowed.
                Level = 5,
                Chain = 1,
                Prefab = "BrasaVo_portal_elder", Token = "piece_brasavo_portal_elder",
                Material = "AncientSeed", Wood = "RoundLog",
                Boss = "$enemy_gdking", Trophy = "TrophyTheElder",
                Glow = new Color(0.85f, 0.3f, 1f),
                GlowDeep = new Color(0.3f, 0.05f, 0.45f),
                GlowStrength = 3.5f,
                FrameHue = 30f, FrameSaturation = 0.2f, FrameValue = 0.6f,
                FrameFloor = 0.3f,
                Lets = new[] { "CopperOre", "Copper", "CopperScrap",
                               "TinOre", "Tin", "Bronze", "BronzeScrap" },
                HildirChest = "chest_hildir1",
            },
            new Tier
            {
                Level = 1,
                Chain = 2,
                Prefab = "BrasaVo_portal_bone", Token = "piece_brasavo_portal_bone",
                Material = "WitheredBone", Wood = "ElderBark",
                Boss = "$enemy_bonemass", Trophy = "TrophyBonemass",
                Glow = new Color(0.85f,1f,0.18f),
                GlowDeep = new Color(0.4f, 0.5f, 0.04f),
                GlowStrength = 3f,
                FrameHue = 60f, FrameSaturation = 0.12f, FrameValue = 0.5f,
                FrameFloor = 0.4f,
                Lets = new[] { "IronScrap", "IronOre", "Iron" },
            },
            new Tier
            {
                Level = 2,
                Chain = 3,
                Prefab = "BrasaVo_portal_frozen", Token = "piece_brasavo_portal_frozen",
                Material = "FreezeGland", Wood = "FineWood",
                Boss = "$enemy_dragon", Trophy = "TrophyDragonQueen",
                Glow = new Color(0.55f, 0.85f, 1f),
                GlowDeep = new Color(0.1f, 0.4f, 0.9f),
                GlowStrength = 3.5f,
                FrameHue = 200f, FrameSaturation = 0.16f, FrameValue = 0.4f,
                FrameFloor = 0.58f,
                Lets = new[] { "SilverOre", "Silver", "DragonEgg" },
                HildirChest = "chest_hildir2",
            },
            new Tier
            {
                Level = 3,
                Chain = 4,
                Prefab = "BrasaVo_portal_black", Token = "piece_brasavo_portal_black",
                Material = "Tar", Wood = "RoundLog",
                Boss = "$enemy_goblinking", Trophy = "TrophyGoblinKing",
                Glow = new Color(1f,0.05f,0.02f),
                GlowDeep = new Color(0.07f, 0.005f, 0.003f),
                GlowStrength = 3f,
                FrameHue = 28f, FrameSaturation = 0.18f, FrameValue = 0.45f,
                FrameFloor = 0.1f,
                Lets = new[] { "BlackMetalScrap", "BlackMetal" },
                HildirChest = "chest_hildir3",
            },
            new Tier
            {
                Level = 4,
                Chain = 5,
                Prefab = "BrasaVo_portal_yggdrasil",
                Token = "piece_brasavo_portal_yggdrasil",
                Material = "Eitr", Wood = "YggdrasilWood",
                Boss = "$enemy_seekerqueen", Trophy = "TrophySeekerQueen",
                Glow = new Color(0.25f, 1f, 0.35f),
                GlowDeep = new Color(0.06f, 0.4f, 0.12f),
                GlowStrength = 3.5f,
                FrameHue = 220f, FrameSaturation = 0.12f, FrameValue = 0.5f,
                FrameFloor = 0.2f,
                Lets = new[] { "MechanicalSpring", "DvergrNeedle" },
            },
        };

        /// Looks a tier up by its prefab name.
        public static Tier ByPrefab(string prefab) =>
            All.FirstOrDefault(t => t.Prefab == prefab);

        /// <summary>
        /// Builds a fresh set on each call. For example, frozen (Chain 3) with hildir true collects
        /// elder's seven tokens, bone's three and frozen's three, which makes 13, plus
        /// chest_hildir1 and chest_hildir2, for 15 names in all.
        /// </summary>
        public static HashSet<string> Allowed(Tier tier, bool hildir)
        {
            HashSet<string> allowed = new HashSet<string>();
            // The comparison is "at or below", so the tier's own Lets are always included. Two
            // tiers sharing a Chain value would both be included.
            foreach (Tier t in All.Where(t => t.Chain <= tier.Chain))
            {
                allowed.UnionWith(t.Lets);
                // The type pattern skips tiers whose HildirChest is null, such as bone and
                // yggdrasil, so nothing empty is added.
                if (hildir && t.HildirChest is string chest) allowed.Add(chest);
            }
            return allowed;
        }
    }
}
