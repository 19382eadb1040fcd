/*
 * Checks the rules placed portals follow: which carried items each tier lets through and where the
 * game's own rule stays, the hover text, how each unlock trigger makes a portal's recipe known and
 * takes unearned ones back, pairing by type and tag, and the glow of the placement ghost. Portals
 * are placed with Host.Place under a tag and connect after a few frames; Host.Carrying sets what
 * the local player holds. Tests that change a setting, a global key or the unlock trigger set it
 * back in finally, so later tests see the defaults.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace BrasaVo.ProgressivePortals.Tests
{
    /// Jobs 5 to 9: what passes a portal, its hover text, unlocking, pairing and the placement ghost.
    public class RulesTests
    {
        public RulesTests() => Host.Start();

        /// Two placed portals of a kind under one tag, connected.
        private static TeleportWorld Pair(string prefab, string tag)
        {
            // Two portals of one kind under one tag; 0.2 s of frames is enough for them to
            // connect.
            var portal = Host.Place(prefab, tag);
            Host.Place(prefab, tag);
            Host.Frames(0.2f);
            Assert.True(portal.HaveTarget());
            return portal;
        }

        /// <summary>
        /// Teleport on the local player after Host.Carrying gives it the items, so the result shows
        /// whether these items may pass.
        /// </summary>
        private static bool Goes(TeleportWorld portal, params string[] items) => portal.Teleport(Host.Carrying(items));

        private static bool Known(string prefab) =>
            Player.m_localPlayer.HaveRequirements(Host.Prefab(prefab).GetComponent<Piece>(), Player.RequirementMode.IsKnown);

        private static ZDO Zdo(TeleportWorld portal) => portal.GetComponent<ZNetView>().GetZDO();
        /// <summary>
        /// The portal link stored in the ZDO; IsNone means the portal is unpaired.
        /// </summary>
        private static ZDOID Link(TeleportWorld portal) => Zdo(portal).GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);

        [Fact]
        public void ABiomePortalLetsThroughWhatItsChainAllows()
        {
            var elder = Pair("BrasaVo_portal_elder", "rules-chain-elder");
            var frozen = Pair("BrasaVo_portal_frozen", "rules-chain-frozen");
            Host.Carrying("IronOre");
            // While the player holds iron ore, the target-found effect shows only on the portal
            // that would let it through.
            Host.Frames(0.1f);
            Assert.False(elder.m_target_found.activeSelf);
            Assert.True(frozen.m_target_found.activeSelf);

            Assert.False(Goes(elder, "IronOre"));
            // The elder portal passes copper ore and wood but not iron ore; the frozen portal also
            // passes iron and silver ore but not black metal.
            Assert.True(Goes(elder, "CopperOre", "Wood"));
            Assert.True(Goes(frozen, "CopperOre", "IronOre", "SilverOre"));
            Assert.False(Goes(frozen, "SilverOre", "BlackMetal"));
        }

        [Fact]
        public void HildirChestsLetTheChestsOfTheTierAndBelowThrough()
        {
            var frozen = Pair("BrasaVo_portal_frozen", "rules-hildir");
            Assert.False(Goes(frozen, "chest_hildir2"));
            TeleportRules.HildirChests.Value = true;
            try
            {
                // With the setting on, the frozen portal passes the first two chests but not the
                // third; setting it back blocks them again.
                Assert.True(Goes(frozen, "chest_hildir1", "chest_hildir2"));
                Assert.False(Goes(frozen, "chest_hildir3"));
            }
            finally { TeleportRules.HildirChests.Value = false; }
            Assert.False(Goes(frozen, "chest_hildir2"));
        }

        [Fact]
        public void ToolTier1000NeverGoesTheTeleportAllKeyLetsTheRestGo()
        {
            var frozen = Pair("BrasaVo_portal_frozen", "rules-key");
            string key = GlobalKeys.TeleportAll.ToString();
            try
            {
                ZoneSystem.instance.SetGlobalKey(key);
                // With the teleport-all key set, even black metal goes through the frozen portal.
                Assert.True(Goes(frozen, "BlackMetal"));
                // The first carried item is given tool tier 1000; it must be stopped both with the
                // key and without it.
                Host.Carrying("Wood").GetInventory().GetAllItems()[0].m_shared =
                    new ItemDrop.SharedData { m_name = "$item_wood", m_toolTier = 1000 };
                Assert.False(frozen.Teleport(Player.m_localPlayer));
                ZoneSystem.instance.RemoveGlobalKey(key);
                Assert.False(frozen.Teleport(Player.m_localPlayer));
            }
            finally { ZoneSystem.instance.RemoveGlobalKey(key); }
        }

        [Fact]
        public void OtherPortalsTheBypassAndOtherCallersKeepTheGamesRule()
        {
            var wood = Pair("portal_wood", "rules-wood");
            // The wooden portal keeps the game's rule: copper ore stays and wood goes.
            Assert.False(Goes(wood, "CopperOre"));
            Assert.True(Goes(wood, "Wood"));

            var elder = Pair("BrasaVo_portal_elder", "rules-bypass");
            var player = Host.Carrying("IronOre");
            // A player with no placement cost passes anything, iron ore through the elder portal
            // included, until the flag is cleared.
            player.m_noPlacementCost = true;
            try { Assert.True(elder.Teleport(player)); }
            finally { player.m_noPlacementCost = false; }
            Assert.False(Goes(elder, "IronOre"));
            // Called directly and not through a portal, IsTeleportable keeps the game's rule and
            // refuses copper ore.
            Assert.False(Host.Carrying("CopperOre").GetInventory().IsTeleportable(false));
        }

        [Fact]
        public void TheHoverTextNamesTheTiersPortal()
        {
            // The tier's portal name replaces the game's word, followed by the tag in quotes; the
            // wooden portal is unchanged.
            Assert.Equal("Black Portal \"hover-black\"", Host.Place("BrasaVo_portal_black", "hover-black").GetHoverText());
            Assert.Equal("Portal \"hover-wood\"", Host.Place("portal_wood", "hover-wood").GetHoverText());
        }

        [Fact]
        public void UnderBossKillAKillOfTheTiersBossMakesItsPortalKnown()
        {
            Assert.False(Known("BrasaVo_portal_elder"));
            Game.instance.GetPlayerProfile().AddKill("$enemy_gdking");
            Assert.True(Known("BrasaVo_portal_elder"));
            // Known is not buildable: with an empty inventory the player still cannot build the
            // elder portal.
            Assert.False(Host.Carrying().HaveRequirements(Host.Prefab("BrasaVo_portal_elder").GetComponent<Piece>(), Player.RequirementMode.CanBuild));
        }

        [Fact]
        public void UnderBossHeadTheHeadOnItsStoneDecides()
        {
            var tier = Tiers.ByPrefab("BrasaVo_portal_black");
            var holder = new GameObject("BossStone_GoblinKing");
            // Inactive until the item stand is set, so the BossStone finds it in place when the
            // object wakes.
            holder.SetActive(false);
            var stone = holder.AddComponent<BossStone>();
            stone.m_itemStand = holder.AddComponent<ItemStand>();
            // The stand accepts the tier's trophy, tying this stone to the black portal's boss.
            stone.m_itemStand.m_supportedItems.Add(ObjectDB.instance.GetItemPrefab(tier.Trophy).GetComponent<ItemDrop>());
            holder.SetActive(true);
            Unlocks.Trigger.Value = UnlockTrigger.BossHead;
            try
            {
                stone.SetActivated(false, false);
                Assert.False(Known(tier.Prefab));
                stone.SetActivated(true, false);
                // Activating the stone sets the tier's head key, and under BossHead that key makes
                // the portal known.
                Assert.True(ZoneSystem.instance.GetGlobalKey(tier.HeadKey));
                Assert.True(Known(tier.Prefab));
                Unlocks.Trigger.Value = UnlockTrigger.BossKill;
                // Switching back to BossKill makes it unknown again: the head key alone no longer
                // counts.
                Assert.False(Known(tier.Prefab));
            }
            finally
            {
                Unlocks.Trigger.Value = UnlockTrigger.BossKill;
                // The head key is global world state and would make the portal known in later
                // tests.
                ZoneSystem.instance.RemoveGlobalKey(tier.HeadKey);
                Object.Destroy(holder);
            }
        }

        [Fact]
        public void UnderMaterialsTheMaterialsComingByTeachThePortal()
        {
            var tier = Tiers.ByPrefab("BrasaVo_portal_yggdrasil");
            var player = Player.m_localPlayer;
            // The material's name is taken off the known list so the portal starts unknown under
            // Materials.
            Host.Field<HashSet<string>>(player, "m_knownMaterial")
                .Remove(ObjectDB.instance.GetItemPrefab(tier.Material).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            Unlocks.Trigger.Value = UnlockTrigger.Materials;
            try
            {
                Assert.False(Known(tier.Prefab));
                // Picking up the tier's wood, SurtlingCore and material teaches both the portal
                // and its recipe.
                Host.Carrying(tier.Wood, "SurtlingCore", tier.Material);
                Assert.True(Known(tier.Prefab));
                Assert.True(player.IsRecipeKnown(tier.NameToken));
            }
            finally
            {
                Unlocks.Trigger.Value = UnlockTrigger.BossKill;
                // Rechecks the recipes under BossKill, so the one learned here is not carried into
                // later tests.
                Host.Call(player, "UpdateKnownRecipesList");
            }
        }

        [Fact]
        public void AnUnearnedRecipeIsTakenBackSayingWhatToDo()
        {
            const string frozen = "$piece_brasavo_portal_frozen";
            var player = Player.m_localPlayer;
            var known = Host.Field<HashSet<string>>(player, "m_knownRecipes");
            // The recipe is added directly, unearned, and the piece list is rebuilt, so the portal
            // shows among the build pieces.
            known.Add(frozen);
            Host.Call(player, "UpdateAvailablePiecesList");
            Assert.Contains(player.GetBuildPieces(), p => p.m_name == frozen);
            Host.Call(player, "UpdateKnownRecipesList");
            Assert.False(player.IsRecipeKnown(frozen));
            Assert.DoesNotContain(player.GetBuildPieces(), p => p.m_name == frozen);
            // The message names the portal, the boss and, under BossKill, the kill needed.
            Assert.Equal("Frozen Portal: take part in defeating Moder to learn it.", MessageHud.instance.m_lastMessage);

            Unlocks.Trigger.Value = UnlockTrigger.BossHead;
            try
            {
                known.Add(frozen);
                Host.Call(player, "UpdateKnownRecipesList");
                Assert.False(player.IsRecipeKnown(frozen));
                // Under BossHead the message asks for the boss's head on its sacrificial stone
                // instead.
                Assert.Equal("Frozen Portal: hang Moder's head on its sacrificial stone to learn it.", MessageHud.instance.m_lastMessage);
            }
            finally { Unlocks.Trigger.Value = UnlockTrigger.BossKill; }
        }

        [Fact]
        public void TheWatchLearnsAPortalWithinThreeSecondsOfItsBossKill()
        {
            const string bone = "$piece_brasavo_portal_bone";
            Assert.False(Player.m_localPlayer.IsRecipeKnown(bone));
            // Only the kill is recorded; the watch running in frames must find it and teach the
            // bone portal within about 3 s.
            Game.instance.GetPlayerProfile().AddKill("$enemy_bonemass");
            Host.Frames(3.2f);
            Assert.True(Player.m_localPlayer.IsRecipeKnown(bone));
        }

        [Fact]
        public void PortalsPairOnlyWithTheirOwnTypeAndTag()
        {
            var bone = Host.Place("BrasaVo_portal_bone", "pair-type");
            var frozen = Host.Place("BrasaVo_portal_frozen", "pair-type");
            var other = Host.Place("BrasaVo_portal_bone", "pair-other");
            Host.Frames(0.2f);
            // A portal of another type and one with another tag share no link, so the first bone
            // portal stays alone.
            Assert.True(Link(bone).IsNone());
            var second = Host.Place("BrasaVo_portal_bone", "pair-type");
            Host.Frames(0.2f);
            // The second bone portal under the same tag pairs with the first, both ways.
            Assert.Equal(Zdo(second).m_uid, Link(bone));
            Assert.Equal(Zdo(bone).m_uid, Link(second));
            Assert.True(Link(frozen).IsNone());
            Assert.True(Link(other).IsNone());
            var third = Host.Place("BrasaVo_portal_bone", "pair-type");
            Host.Frames(0.2f);
            // A third one finds both taken: the first link stays as it was and the third stays
            // unpaired.
            Assert.Equal(Zdo(second).m_uid, Link(bone));
            Assert.True(Link(third).IsNone());
        }

        [Fact]
        public void AMixedLinkMadeWhileOffIsCutOnceOn()
        {
            TeleportWorld black, elder;
            // Off, a black and an elder portal under one tag pair across types.
            Pairing.SameTypeOnly.Value = false;
            try
            {
                black = Host.Place("BrasaVo_portal_black", "pair-mixed");
                elder = Host.Place("BrasaVo_portal_elder", "pair-mixed");
                Host.Frames(0.2f);
                Assert.Equal(Zdo(elder).m_uid, Link(black));
            }
            finally { Pairing.SameTypeOnly.Value = true; }
            // Turning the setting back on cuts the mixed link on both portals within a few frames.
            Host.Frames(0.2f);
            Assert.True(Link(black).IsNone());
            Assert.True(Link(elder).IsNone());
        }

        [Fact]
        public void ThePlacementGhostOfABiomePortalGlows()
        {
            var player = Player.m_localPlayer;
            var prefab = Host.Prefab("BrasaVo_portal_frozen").GetComponent<TeleportWorld>();
            // Taken before selection, to show the ghost's glow does not reach the prefab's shared
            // material.
            var before = prefab.m_model.sharedMaterial.GetColor("_EmissionColor");
            try
            {
                player.SetSelectedPiece(prefab.GetComponent<Piece>());
                var ghost = Host.Field<GameObject>(player, "m_placementGhost").GetComponent<TeleportWorld>();
                // The ghost's own material instance glows three quarters of the way from the
                // unconnected colour to the found colour.
                Assert.Equal(Color.Lerp(ghost.m_colorUnconnected, ghost.m_colorTargetfound, 0.75f),
                             ghost.m_model.material.GetColor("_EmissionColor"));
                Assert.Equal(before, prefab.m_model.sharedMaterial.GetColor("_EmissionColor"));
            }
            finally { player.SetSelectedPiece(null); }
        }
    }
}
