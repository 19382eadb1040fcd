using UnityEngine;

namespace BrasaVo.ProgressivePortals
{
    /// Lets the portal's connected colour crawl back and forth between two colours.
    public class ColorShift : MonoBehaviour
    {
        /// <summary>
        /// Seconds for one way across; a full swing there and back takes twice as long.
        /// </summary>
        private const float Period = 4f;

        public string m_tier;
        public Color m_from, m_to;

        private TeleportWorld _portal;
        private Tier _tier;

        private void Awake()
        {
            _portal = GetComponent<TeleportWorld>();
            _tier = Tiers.ByPrefab(m_tier);
        }

        private void Update()
        {
            if (_portal == null || _tier == null) return;
            // Eased at both ends, so the colour lingers a moment before turning back.
            float t = Mathf.SmoothStep(0f, 1f, Mathf.PingPong(Time.time / Period, 1f));
            // At the tier's strength, as the prefab's own target-found colour was set.
            _portal.m_colorTargetfound = Color.Lerp(m_from, m_to, t) * _tier.GlowStrength;
        }
    }
}
