/*
 * Builds a shell of stars from particles placed by hand and keeps it centred on this object. Start
 * creates starCount particles at random points on a sphere of radius fieldRadius. Emission and
 * shape are switched off, so the system spawns nothing by itself. LateUpdate then rewrites every
 * particle each frame: it re-centres positions on the current transform, eases sizes toward a
 * stretch target driven by thrust, and pulses alpha for twinkle. The ship controller's
 * CurrentThrust is the only outside input; with no controller assigned, thrust counts as zero.
 */
using UnityEngine;

namespace BrasaVia.Environment
{
    [RequireComponent(typeof(ParticleSystem))]
    public class StarfieldLayer : MonoBehaviour
    {
        [Header("Sterne")]
        [SerializeField] private int    starCount   = 800;
        [SerializeField] private float  fieldRadius = 300f;
        [SerializeField] private float  minSize     = 0.5f;
        [SerializeField] private float  maxSize     = 3f;

        [Header("Farbe")]
        [SerializeField] private Color  colorTint   = Color.white;

        [SerializeField] private float  twinkleSpeed     = 1.2f;
        [SerializeField] private float  twinkleIntensity = 0.25f;

        [Header("Speed Effekt")]
        [SerializeField] private MouseSteering shipController;
        [SerializeField] private float  maxStretchSize     = 8f;
        [SerializeField] private float  stretchSmoothing   = 4f;

        private ParticleSystem         _ps;
        private ParticleSystem.Particle[] _particles;
        private float[]                _twinkleOffsets;
        private float[]                _baseSizes;
        private Vector3[]              _relativePositions;

        private void Start()
        {
            _ps = GetComponent<ParticleSystem>();
            GenerateStars();
        }

        private void GenerateStars()
        {
            _particles        = new ParticleSystem.Particle[starCount];
            _twinkleOffsets   = new float[starCount];
            _baseSizes        = new float[starCount];
            _relativePositions = new Vector3[starCount];

            var main     = _ps.main;
            main.maxParticles      = starCount;
            // World space lets LateUpdate set absolute positions that it computes itself from the
            // transform.
            main.simulationSpace   = ParticleSystemSimulationSpace.World;

            var emission = _ps.emission;
            emission.enabled = false;

            var shape = _ps.shape;
            shape.enabled = false;

            Vector3 center = transform.position;

            for (int i = 0; i < starCount; i++)
            {
                float size      = Random.Range(minSize, maxSize);
                float colorRand = Random.value;

                // About 15% of stars (value above 0.85) lean blue and about 10% (below 0.1) lean
                // warm. All the others keep plain colorTint.
                Color starColor = colorRand > 0.85f
                    ? Color.Lerp(colorTint, new Color(0.7f, 0.85f, 1f), 0.4f)
                    : colorRand < 0.1f
                        ? Color.Lerp(colorTint, new Color(1f, 0.9f, 0.7f), 0.3f)
                        : colorTint;

                Vector3 relPos = Random.onUnitSphere * fieldRadius;
                _relativePositions[i] = relPos;

                _particles[i].position          = center + relPos;
                _particles[i].startSize         = size;
                _particles[i].startColor        = starColor;
                // A lifetime of float.MaxValue keeps these manually placed particles from
                // expiring.
                _particles[i].remainingLifetime = float.MaxValue;

                // A random phase per star keeps the stars from pulsing in step.
                _twinkleOffsets[i] = Random.Range(0f, Mathf.PI * 2f);
                _baseSizes[i]      = size;
            }

            _ps.SetParticles(_particles, starCount);
            _ps.Play();
        }

        private void LateUpdate()
        {
            if (_particles == null) return;

            Vector3 center = transform.position;

            float thrust       = shipController != null ? shipController.CurrentThrust : 0f;
            // Mathf.Lerp clamps thrust to 0..1. At thrust 0 the multiplier is 1; at thrust 1 with
            // the defaults it is 8/3 ≈ 2.67, so a star of maxSize reaches maxStretchSize.
            float stretchMult  = Mathf.Lerp(1f, maxStretchSize / maxSize, thrust);
            float time         = Time.time * twinkleSpeed;

            for (int i = 0; i < starCount; i++)
            {
                _particles[i].position = center + _relativePositions[i];

                float targetSize = _baseSizes[i] * stretchMult;
                // Moves a fraction stretchSmoothing×deltaTime of the remaining gap each frame,
                // about 4×0.016 ≈ 6% at 60 fps. Lerp clamps that fraction at 1 on long frames.
                _particles[i].startSize = Mathf.Lerp(
                    _particles[i].startSize,
                    targetSize,
                    stretchSmoothing * Time.deltaTime
                );

                // Twinkle weakens with thrust: full twinkleIntensity at rest and 30% of it at
                // thrust 1 (0.25 → 0.075).
                float currentTwinkle =
                    twinkleIntensity * (1f - thrust * 0.7f);

                // Alpha swings between 1 and 1−currentTwinkle, so with the defaults at rest it
                // stays within 0.75..1.
                float alpha = 1f - currentTwinkle *
                    (0.5f + 0.5f * Mathf.Sin(time + _twinkleOffsets[i]));

                Color c = _particles[i].startColor;
                c.a = alpha;
                _particles[i].startColor = c;
            }

            // The edits above only change this local array; SetParticles pushes them to the
            // system.
            _ps.SetParticles(_particles, starCount);
        }
    }
}
