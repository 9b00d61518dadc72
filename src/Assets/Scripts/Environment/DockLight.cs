/*
 * Dims or brightens the first child renderer and child light found, and starts in the off state.
 * Awake caches the shared material's _BaseColor once. SetState then scales that cached color
 * through a MaterialPropertyBlock, so the tint changes on this renderer only and the shared
 * material asset is left as it is.
 */
using UnityEngine;

namespace BrasaVia.Environment
{
    /// <summary>
    /// Simple on/off toggle for dock emission material.
    /// </summary>
    public class DockLight : MonoBehaviour
    {
        [Tooltip("Helligkeit wenn aktiv (0–1)")]
        [SerializeField] private float onIntensity  = 1f;
        [Tooltip("Helligkeit wenn inaktiv")]
        [SerializeField] private float offIntensity = 0.05f;

        private Renderer              _rend;
        private Light                 _light;
        private MaterialPropertyBlock _mpb;
        private Color                 _baseColor;

        void Awake()
        {
            _rend  = GetComponentInChildren<Renderer>();
            _light = GetComponentInChildren<Light>();
            _mpb   = new MaterialPropertyBlock();

            if (_rend != null)
            {
                _baseColor = _rend.sharedMaterial != null
                    ? _rend.sharedMaterial.GetColor("_BaseColor")
                    : Color.white;
            }
            else
            {
                _baseColor = Color.white;
            }

            SetState(false);
        }

        /// <summary>Schaltet das Licht ein oder aus.</summary>
        public void SetState(bool on)
        {
            float intensity = on ? onIntensity : offIntensity;

            if (_rend != null)
            {
                // Reading the current block first keeps any other per-renderer overrides already
                // stored in it.
                _rend.GetPropertyBlock(_mpb);
                // Emission is twice the scaled color. With the defaults, on gives emission =
                // base×2 and color = base×1, and off gives base×0.1 and base×0.05, alpha included.
                _mpb.SetColor("_EmissionColor", _baseColor * intensity * 2f);
                _mpb.SetColor("_BaseColor",     _baseColor * intensity);
                _rend.SetPropertyBlock(_mpb);
            }

            if (_light != null)
                _light.intensity = on ? 2f : 0f;
        }
    }
}
