/*
 * Makes a portal's placement ghost glow, as if partly connected, when the player is placing it.
 * After the game sets up the ghost, the glow is applied to its TeleportWorld. Any exception is
 * logged as a warning and does not stop the placement.
 */
using HarmonyLib;
using UnityEngine;

namespace BrasaVo.ProgressivePortals
{
    public static class PlacementGlow
    {
        /// <summary>
        /// Used both as the colour alpha and as the blend factor between the unconnected and
        /// target-found colours.
        /// </summary>
        public const float Strength = 0.75f;

        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        private static readonly AccessTools.FieldRef<TeleportWorld, float> Alpha =
            AccessTools.FieldRefAccess<TeleportWorld, float>("m_colorAlpha");

        [HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
        public static class Setup
        {
            private static void Postfix(Player __instance)
            {
                try { Light(Ghost(__instance)); }
                catch (System.Exception e) { Plugin.Log.LogWarning("placement glow: " + e.Message); }
            }
        }

        public static bool Light(GameObject ghost)
        {
            TeleportWorld world = ghost != null ? ghost.GetComponent<TeleportWorld>() : null;
            // Returns false for any ghost that has no TeleportWorld or model, such as a non-portal
            // piece.
            if (world == null || world.m_model == null) return false;
            Alpha(world) = Strength;
            Material material = world.m_model.material;
            // The emission colour only shows once this keyword is enabled.
            material.EnableKeyword("_EMISSION");
            material.SetColor("_EmissionColor", Color.Lerp(world.m_colorUnconnected, world.m_colorTargetfound, Strength));
            return true;
        }
    }
}
