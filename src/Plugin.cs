/*
 * On Awake the plugin checks the core API level and loads its texts. It then binds four config
 * entries and registers each with the shared Settings, storing the results in static fields of
 * TeleportRules, Unlocks, Pairing and this class. Only after that does it apply every Harmony
 * patch in the assembly. OnDestroy removes the patches made under this plugin's Harmony id.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using BrasaVo.Core;
using UnityEngine;
using Logging = BepInEx.Logging;

namespace BrasaVo.ProgressivePortals
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.brasavo.core")]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.brasavo.progressiveportals";
        public const string PluginName = "BrasaVo Progressive Portals";
        public const string PluginVersion = "0.6.0";
        private const int RequiredCoreApi = 2;

        /// <summary>
        /// Assigned first in Awake, before any other step, so later code such as Repaint's debug
        /// logging has a logger; it is null until Awake runs.
        /// </summary>
        internal static Logging.ManualLogSource Log;

        public static Setting<bool> NoWorkbench;

        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            // If the core check fails, Awake returns before any setting is bound or patch applied,
            // leaving _harmony null, which is why OnDestroy uses a null-conditional call.
            if (!CorePlugin.RequireApi(PluginName, RequiredCoreApi)) return;

            Texts.Load(typeof(Plugin).Assembly, "Texts.txt");

            TeleportRules.HildirChests = Settings.Register(PluginName, Config.Bind("ProgressivePortals", "HildirChests", false,
                "Hildir's chests can go through the biome portal of the biome the chest is found in, and every one after it: the Brass Chest (Black Forest) through the Elder Portal and up, the Silver Chest (Mountains) through the Frozen Portal and up, and the Bronze Chest (Plains) through the Black Portal and up. Off by default, as in the game, where carrying them home is part of her quests."));

            NoWorkbench = Settings.Register(PluginName, Config.Bind("ProgressivePortals", "NoWorkbench", false,
                "The biome portals can be built anywhere, with no workbench nearby (how each is learned is up to UnlockBy). Off by default: like the wooden portal, they are built near a workbench, and never need more than one."));
            // The handler ignores the new value and just re-runs ApplyWorkbenchRule, so a change
            // made while the game runs is acted on at once.
            NoWorkbench.Changed += _ => PortalPrefabs.ApplyWorkbenchRule();

            Unlocks.Trigger = Settings.Register(PluginName, Config.Bind("ProgressivePortals", "UnlockBy", UnlockTrigger.BossKill,
                "What earns a player each biome portal. BossKill (default): taking part in defeating that biome's boss (The Elder for the Elder Portal, Bonemass for the Bone Portal, Moder for the Frozen Portal, Yagluth for the Black Portal, the Queen for the World Tree Portal) - every character who hit it before it died. BossHead: everyone learns it once the boss's head hangs on its sacrificial stone. Materials: as with the game's own pieces, by coming by its materials. A recipe a player knows without having earned it is taken back; portals already built keep working."));

            Pairing.SameTypeOnly = Settings.Register(PluginName, Config.Bind("ProgressivePortals", "SameTypeOnly", true,
                "A portal only connects to another portal of its own type: a Bone Portal to a Bone Portal, the game's wooden portal to a wooden portal. Off: any two portals with the same tag connect, whatever their type."));

            _harmony = new Harmony(PluginGuid);
            // Patching comes last, so every static setting above is already assigned before any
            // patched method can run.
            _harmony.PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded");
        }

        /// <summary>
        /// UnpatchAll with this id removes only the patches owned by this plugin's Harmony
        /// instance.
        /// </summary>
        private void OnDestroy() => _harmony?.UnpatchAll(_harmony.Id);
    }
}
