/*
 * Checks what a start of the host leaves behind: the plugin's settings written to its config file,
 * one portal prefab per tier built from the game's wooden portal, and each registered in the
 * scene's prefab list, the hammer's piece table and the game's portal hash set. Tests that need a
 * start on their own terms, such as a missing item, another core API or a config file left by an
 * earlier start, hand a private method's name and a new folder to Child.Run. Tests that change a
 * setting at runtime set it back in finally, so later tests see the defaults.
 */
using System.IO;
using System.Linq;
using BrasaVo.Core;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BrasaVo.ProgressivePortals.Tests
{
    /// Jobs 1, 2 and 4: loading, building and registering the portals, the settings.
    public class LoadTests
    {
        /// <summary>
        /// Relative to the working folder; the edited-settings test finds the child start's copy by
        /// combining it with that start's folder.
        /// </summary>
        private const string ConfigFile = "BepInEx/config/com.brasavo.progressiveportals.cfg";

        /// <summary>
        /// xUnit makes a new instance for each test, so Host.Start runs before every one of them.
        /// </summary>
        public LoadTests() => Host.Start();

        /// <summary>
        /// The build pieces come from the Hammer item's shared data, the list the portals must be
        /// added to.
        /// </summary>
        private static PieceTable Hammer => ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

        [Fact]
        public void LoadsWritesItsFourSettingsAndItsTexts()
        {
            string file = File.ReadAllText(ConfigFile);
            // The four settings are written with their defaults on the first start, so these exact
            // lines are in the file.
            foreach (var line in new[] { "HildirChests = false", "NoWorkbench = false", "UnlockBy = BossKill", "SameTypeOnly = true" })
                Assert.Contains(line, file);
            Assert.Equal("World Tree Portal", Localization.instance.Localize("$piece_brasavo_portal_yggdrasil"));
        }

        [Fact]
        public void BuildsFivePortalsFromTheWoodenPortalAndRegistersThem()
        {
            var source = Host.Prefab(PortalPrefabs.SourcePrefab);
            foreach (var tier in Tiers.All)
            {
                var portal = Host.Prefab(tier.Prefab);
                Assert.Contains(portal, ZNetScene.instance.m_prefabs);
                Assert.Equal(tier.Prefab, portal.GetComponent<BiomePortal>().m_tier);
                var piece = portal.GetComponent<Piece>();
                Assert.Equal(tier.NameToken, piece.m_name);
                // Same, not Equal: each portal points at the wooden portal's own crafting station
                // object.
                Assert.Same(source.GetComponent<Piece>().m_craftingStation, piece.m_craftingStation);
                // Checked in order: 20 of the tier's wood, 2 SurtlingCore and 10 of the tier's
                // material.
                Assert.Equal(new[] { (tier.Wood, 20), ("SurtlingCore", 2), (tier.Material, 10) },
                             piece.m_resources.Select(r => (r.m_resItem.name, r.m_amount)));
                Assert.False(portal.GetComponent<TeleportWorld>().m_allowAllItems);
                // The game lists portals by the stable hash of their prefab name, so each tier's
                // name must be added there as well.
                Assert.Contains(tier.Prefab.GetStableHashCode(), Game.instance.PortalPrefabHash);
            }
            // The five portals must follow the wooden portal straight after it in the hammer's
            // list, in the order of Tiers.All.
            int wooden = Hammer.m_pieces.IndexOf(source);
            Assert.Equal(Tiers.All.Select(t => t.Prefab), Hammer.m_pieces.Skip(wooden + 1).Take(5).Select(p => p.name));
        }

        [Fact]
        public void WakingAgainAndCopyingTheObjectDBAddNothingTwice()
        {
            // Taken before the second wake, so the comparison below shows that no prefab was built
            // again.
            var built = PortalPrefabs.Prefabs.ToList();
            Host.Call(ZNetScene.instance, "Awake");
            Host.Call(Game.instance, "Awake");
            // The copy is inactive before ObjectDB is added, so Unity holds back that component's
            // Awake and only CopyOtherDB runs on it.
            var copy = new GameObject("ObjectDB copy");
            copy.SetActive(false);
            copy.AddComponent<ObjectDB>().CopyOtherDB(ObjectDB.instance);

            Assert.Equal(built, PortalPrefabs.Prefabs);
            foreach (var tier in Tiers.All)
            {
                Assert.Single(ZNetScene.instance.m_prefabs, p => p.name == tier.Prefab);
                Assert.Single(Hammer.m_pieces, p => p.name == tier.Prefab);
                Assert.Single(Game.instance.PortalPrefabHash, h => h == tier.Prefab.GetStableHashCode());
            }
        }

        [Fact]
        public void NoWorkbenchSetAtRuntimeAppliesToEveryBuiltPortal()
        {
            var workbench = Host.Prefab(PortalPrefabs.SourcePrefab).GetComponent<Piece>().m_craftingStation;
            // Set after the portals were built: the change must reach the existing prefabs with no
            // restart.
            Plugin.NoWorkbench.Value = true;
            try { Assert.All(PortalPrefabs.Prefabs, p => Assert.Null(p.GetComponent<Piece>().m_craftingStation)); }
            finally { Plugin.NoWorkbench.Value = false; }
            // Setting it back must give every portal the wooden portal's crafting station object
            // once more.
            Assert.All(PortalPrefabs.Prefabs, p => Assert.Same(workbench, p.GetComponent<Piece>().m_craftingStation));
        }

        [Fact]
        public void ABuildWithAnItemMissingWaitsForALaterCall() =>
            Child.Run(nameof(MissingItem), Child.NewFolder(), "-nographics");

        private static void MissingItem()
        {
            // The action runs before the plugin loads and takes Eitr out of the main scene's
            // prefabs, so the elder portal cannot be built.
            Host.Start(() => GameContent.Main.GetComponent<ZNetScene>().m_prefabs.Remove(GameContent.Prefab("Eitr")));
            Assert.Equal(4, PortalPrefabs.Prefabs.Count());
            Assert.Null(ZNetScene.instance.GetPrefab("BrasaVo_portal_elder"));
            // While one tier is missing, none of the built portals is put in the hammer's list.
            Assert.DoesNotContain(Hammer.m_pieces, p => p.GetComponent<BiomePortal>() != null);

            ZNetScene.instance.m_prefabs.Add(GameContent.Prefab("Eitr"));
            // Waking the scene again with Eitr back builds the fifth portal and only then
            // registers all five.
            Host.Call(ZNetScene.instance, "Awake");
            Assert.Equal(5, PortalPrefabs.Prefabs.Count());
            Assert.Equal(5, Hammer.m_pieces.Count(p => p.GetComponent<BiomePortal>() != null));
        }

        [Fact]
        public void AtAnotherCoreApiNothingIsBoundOrPatched() =>
            Child.Run(nameof(OtherCoreApi), Child.NewFolder(), "-nographics");

        private static void OtherCoreApi()
        {
            // Set before the start; a core API version the plugin does not expect must leave
            // settings, patches, config file and portals all absent.
            CorePlugin.ApiVersion = 3;
            Host.Start();
            Assert.Null(Plugin.NoWorkbench);
            Assert.Null(Pairing.SameTypeOnly);
            Assert.Empty(Harmony.GetAllPatchedMethods());
            Assert.False(File.Exists(ConfigFile));
            Assert.Null(ZNetScene.instance.GetPrefab("BrasaVo_portal_bone"));
        }

        [Fact]
        public void SettingsEditedInTheFileAreReadOnTheNextStart()
        {
            string folder = Child.NewFolder();
            Child.Run(nameof(FirstStart), folder, "-nographics");
            string file = Path.Combine(folder, ConfigFile);
            string text = File.ReadAllText(file);
            // Both edits are made to the file between two starts in the same folder, so the second
            // start must read them from disk.
            File.WriteAllText(file, text.Replace("UnlockBy = BossKill", "UnlockBy = BossHead").Replace("NoWorkbench = false", "NoWorkbench = true"));
            Child.Run(nameof(EditedStart), folder, "-nographics");
        }

        private static void FirstStart() => Host.Start();

        private static void EditedStart()
        {
            Host.Start();
            Assert.Equal(UnlockTrigger.BossHead, Unlocks.Trigger.Value);
            // NoWorkbench read as true from the file strips the crafting station from every
            // portal.
            Assert.All(PortalPrefabs.Prefabs, p => Assert.Null(p.GetComponent<Piece>().m_craftingStation));
        }
    }
}
