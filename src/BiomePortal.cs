using UnityEngine;

namespace BrasaVo.ProgressivePortals
{
    /// Marks a portal with the prefab name of the tier it belongs to.
    public class BiomePortal : MonoBehaviour
    {
        /// <summary>
        /// Must equal a Tier.Prefab; otherwise the portal has no tier and vanilla rules apply.
        /// </summary>
        public string m_tier;
    }
}
