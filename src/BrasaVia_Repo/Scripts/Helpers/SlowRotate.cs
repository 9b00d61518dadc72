/*
 * Spins this object around its local axes at a per-axis speed that Start can scale once by a
 * random factor, and can also give the object a random starting orientation.
 */
using UnityEngine;

namespace BrasaVia.Helpers
{
    public class SlowRotate : MonoBehaviour
    {
        [Header("Rotation Settings")]
        [Tooltip("Rotationsgeschwindigkeit in Grad/Sekunde (X, Y, Z)")]
        [SerializeField]
        private Vector3 rotationSpeed = new Vector3(0f, 10f, 5f);
        
        [Tooltip("Zufällige Rotation beim Start anwenden?")]
        [SerializeField]
        private bool randomizeOnStart = true;
        
        [Tooltip("Zufälliger Geschwindigkeits-Offset (±%)")]
        [SerializeField][Range(0f, 100f)]
        private float speedVariation = 20f;
        
        /// <summary>
        /// Speed actually applied, fixed once in Start; the serialized rotationSpeed stays
        /// unchanged.
        /// </summary>
        private Vector3 _actualRotationSpeed;

        void Start()
        {
            if (randomizeOnStart)
            {
                transform.rotation = Random.rotation;
            }
            
            // Zufällige Variation der Geschwindigkeit
            _actualRotationSpeed = rotationSpeed;
            if (speedVariation > 0f)
            {
                // One factor scales all three axes alike: with a variation of 20 it lies between
                // 0.8 and 1.2, so (0, 10, 5) at 1.1 becomes (0, 11, 5.5).
                float randomMultiplier = 1f + Random.Range(-speedVariation / 100f, speedVariation / 100f);
                _actualRotationSpeed *= randomMultiplier;
            }
        }

        void Update()
        {
            // Multiplying by deltaTime turns degrees per second into the degrees for this frame.
            transform.Rotate(_actualRotationSpeed * Time.deltaTime, Space.Self);
        }

        // Debug: Zeige Rotationsachse im Editor
        void OnDrawGizmosSelected()
        {
            Gizmos.color = Color.cyan;
            // Uses the configured speed; because the random factor is a non-negative scalar, the
            // direction is the same. A zero speed normalizes to zero, so the check skips the ray.
            Vector3 normalized = rotationSpeed.normalized;
            if (normalized.magnitude > 0.01f)
            {
                Gizmos.DrawRay(transform.position, transform.TransformDirection(normalized) * 5f);
            }
        }
    }
}
