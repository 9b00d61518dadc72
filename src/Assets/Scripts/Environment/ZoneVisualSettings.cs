/*
 * Pushes a zone's look into the post-processing profile of the assigned volume. Start applies the
 * built-in default values. ApplyZoneVisuals writes bloom intensity, threshold and tint, vignette
 * intensity and color-grading temperature, each only if the profile already contains that effect.
 */
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.Rendering;

namespace BrasaVia.Environment
{
    /// <summary>
    /// Steuert die visuelle Zonenidentität per Post-Processing.
    /// </summary>
    public class ZoneVisualSettings : MonoBehaviour
    {
        [System.Serializable]
        public struct ZoneVisuals
        {
            public float bloomIntensity;
            public float bloomThreshold;
            public Color bloomTint;
            public float vignetteIntensity;
            public float temperature;
            public int   starCountBackground;
            public int   starCountMidground;
            public int   starCountForeground;
            public Color starTint;

            /// <summary>
            /// The defaults give a cool look: a bluish bloom tint and a negative temperature, which
            /// shifts the color grading toward blue.
            /// </summary>
            public static ZoneVisuals Default => new ZoneVisuals
            {
                bloomIntensity       = 0.8f,
                bloomThreshold       = 0.85f,
                bloomTint            = new Color(0.63f, 0.72f, 1f),
                vignetteIntensity    = 0.35f,
                temperature          = -8f,
                starCountBackground  = 800,
                starCountMidground   = 600,
                starCountForeground  = 400,
                starTint             = Color.white,
            };
        }

        [Header("Post Processing")]
        [SerializeField] private PostProcessVolume postProcessVolume;

        [Header("Starfield Layers")]
        [SerializeField] private StarfieldLayer backgroundStars;
        [SerializeField] private StarfieldLayer midgroundStars;
        [SerializeField] private StarfieldLayer foregroundStars;

        private void Start()
        {
            ApplyZoneVisuals(ZoneVisuals.Default);
        }

        /// <summary>
        /// Wendet alle visuellen Zonendaten auf einmal an.
        /// </summary>
        public void ApplyZoneVisuals(ZoneVisuals visuals)
        {
            ApplyPostProcessing(visuals);
        }

        private void ApplyPostProcessing(ZoneVisuals v)
        {
            // Reading profile rather than sharedProfile gives this volume its own profile
            // instance, so these writes don't alter the shared asset. A missing volume or profile
            // leaves everything unchanged.
            if (postProcessVolume == null || postProcessVolume.profile == null) return;

            // TryGetSettings only finds effects already added to the profile. An absent effect is
            // skipped, not created.
            if (postProcessVolume.profile.TryGetSettings<Bloom>(out var bloom))
            {
                bloom.intensity.value  = v.bloomIntensity;
                bloom.threshold.value  = v.bloomThreshold;
                bloom.color.value      = v.bloomTint;
            }

            if (postProcessVolume.profile.TryGetSettings<Vignette>(out var vignette))
            {
                vignette.intensity.value = v.vignetteIntensity;
            }

            if (postProcessVolume.profile.TryGetSettings<ColorGrading>(out var colorGrading))
            {
                colorGrading.temperature.value = v.temperature;
            }
        }

        public void LoadZoneFromJSON(string json)
        {
        }
    }
}
