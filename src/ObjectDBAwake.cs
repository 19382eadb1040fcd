/*
 * Four Harmony postfixes pass the ObjectDB after Awake, the ObjectDB after CopyOtherDB, the
 * ZNetScene after Awake and the Game after Awake to PortalPrefabs.Register. The game method runs
 * first in each case, so Register sees the instance as that method left it.
 */
using HarmonyLib;

namespace BrasaVo.ProgressivePortals
{
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    public static class ObjectDBAwake
    {
        private static void Postfix(ObjectDB __instance) => PortalPrefabs.Register(__instance);
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    public static class ObjectDBCopy
    {
        private static void Postfix(ObjectDB __instance) => PortalPrefabs.Register(__instance);
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public static class ZNetSceneAwake
    {
        private static void Postfix(ZNetScene __instance) => PortalPrefabs.Register(__instance);
    }

    [HarmonyPatch(typeof(Game), "Awake")]
    public static class GameAwake
    {
        private static void Postfix(Game __instance) => PortalPrefabs.Register(__instance);
    }
}
