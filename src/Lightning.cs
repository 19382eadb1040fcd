using HarmonyLib;
using UnityEngine;

namespace BrasaVo.ProgressivePortals
{
    /// Now and then, while the portal is lit, its lights flash for a moment.
    public class Lightning : MonoBehaviour
    {
        private static readonly AccessTools.FieldRef<TeleportWorld, float> Alpha =
            AccessTools.FieldRefAccess<TeleportWorld, float>("m_colorAlpha");

        private TeleportWorld _portal;
        private Light[] _lights;
        private float[] _intensity;
        private float _next, _until;

        private void Awake()
        {
            _portal = GetComponent<TeleportWorld>();
            _lights = GetComponentsInChildren<Light>(true);
            _intensity = System.Array.ConvertAll(_lights, l => l.intensity);
            _next = Time.time + Random.Range(2f, 7f);
        }

        private void Update()
        {
            // The flash is over: every light goes back to its own intensity.
            if (_until > 0f && Time.time >= _until)
            {
                for (int i = 0; i < _lights.Length; i++) _lights[i].intensity = _intensity[i];
                _until = 0f;
            }
            if (Time.time < _next) return;
            _next = Time.time + Random.Range(2f, 7f);

            // Only while the connection colour is more than half up.
            if (_portal == null || Alpha(_portal) <= 0.5f) return;
            for (int i = 0; i < _lights.Length; i++) _lights[i].intensity = _intensity[i] * 4f + 1f;
            _until = Time.time + Random.Range(0.08f, 0.25f);
        }
    }
}
