using HarmonyLib;
using UnityEngine;

namespace BrasaVo.ProgressivePortals
{
    /// Tints the glow mesh it sits on with the portal's current connection colour.
    public class RuneGlow : MonoBehaviour
    {
        /// <summary>
        /// Read by reflection because the portal keeps its connection fade private; renaming that
        /// field in the game breaks this lookup.
        /// </summary>
        private static readonly AccessTools.FieldRef<TeleportWorld, float> Alpha =
            AccessTools.FieldRefAccess<TeleportWorld, float>("m_colorAlpha");
        private static readonly int Tint = Shader.PropertyToID("_TintColor");

        public TeleportWorld m_portal;

        private Material _material;

        private void Awake()
        {
            if (m_portal == null) m_portal = GetComponentInParent<TeleportWorld>();

            // Reading .material gives this renderer its own material copy, so each portal's tint
            // stays separate.
            _material = GetComponent<MeshRenderer>().material;
            // Drawn after the default transparent queue (3000), so the glow sits over other
            // transparent surfaces.
            _material.renderQueue = 3100;
        }

        private void LateUpdate()
        {
            if (m_portal == null || _material == null) return;

            // The same mix the portal applies to its own colours.
            Color color = Color.Lerp(m_portal.m_colorUnconnected,
                                     m_portal.m_colorTargetfound, Alpha(m_portal));
            // Scaled to 90% so the tint stays a little under the full connection colour; alpha is
            // scaled too.
            _material.SetColor(Tint, color * 0.9f);
        }
    }
}
