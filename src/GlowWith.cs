using UnityEngine;

namespace BrasaVo.ProgressivePortals
{
    /// Gives the renderer it sits on the frame's current emission, so a coat glows with its portal.
    public class GlowWith : MonoBehaviour
    {
        private static readonly int Emission = Shader.PropertyToID("_EmissionColor");

        public MeshRenderer m_frame;

        private Material _material;

        // Its own copy, so the shared coat material of the prefab is left alone.
        private void Awake() => _material = GetComponent<MeshRenderer>().material;

        private void LateUpdate()
        {
            // The portal writes its glow into its model's own material, which is then the
            // frame's shared material.
            if (m_frame == null || m_frame.sharedMaterial == null) return;
            _material.SetColor(Emission, m_frame.sharedMaterial.GetColor(Emission));
        }
    }
}
