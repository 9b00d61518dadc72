using UnityEngine;

namespace BrasaVia.Enemys
{
    /// <summary>
    /// Bewegungscontroller für Enemy-Schiffe.
    /// Rigidbody-basiert, glatte Übergänge, reibungsreduzierter Weltraumflug.
    /// 
    /// Kinematischer Rigidbody + MovePosition() statt direktem transform.position
    /// setzen. MovePosition interagiert korrekt mit Unity-Collision-System.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public class EnemyMovementController : MonoBehaviour
    {
        [Header("Bewegung")]
        [SerializeField] private float acceleration = 10f;
        /// <summary>
        /// Only Stop uses this value.
        /// </summary>
        [SerializeField] private float drag         = 2f;
        [SerializeField] private float maxSpeed     = 20f;

        [Header("Rotation")]
        [SerializeField] private float rotationSpeed = 3f;

        // ---- Private Variablen ----

        private Rigidbody _rb;
        private Vector3 _velocity;
        /// <summary>
        /// Null after Stop or MoveInDirection, when there is no point target.
        /// </summary>
        private Vector3? _targetPosition;
        private Quaternion _targetRotation;

        // ---- Properties ----

        public Vector3 Velocity => _velocity;
        /// <summary>
        /// A squared-length threshold of 0.01 means a speed above 0.1. FixedUpdate already moves
        /// the ship from about 0.032, so a slowly drifting ship can report false here.
        /// </summary>
        public bool IsMoving => _velocity.sqrMagnitude > 0.01f;

        // ---- Lifecycle ----

        void Awake()
        {
            _rb = GetComponent<Rigidbody>();
            _rb.useGravity = false;
            _rb.isKinematic = true;  // Kinematisch: Bewegung über MovePosition
            // Smooths rendered frames between fixed physics steps.
            _rb.interpolation = RigidbodyInterpolation.Interpolate; // Glatte Bewegung
            // Starting from the current rotation keeps FixedUpdate from turning the ship towards
            // identity.
            _targetRotation = transform.rotation;
        }

        // ---- Bewegungsmethoden ----

        /// <summary>
        /// Bewegt das Enemy-Schiff zu einer Zielposition.
        /// Nutzt Acceleration + Drag für realistisches Weltraumflug-Gefühl.
        /// </summary>
        public void MoveTowards(Vector3 targetPos, float speedMultiplier = 1f)
        {
            // At the target the direction becomes zero, so the velocity eases towards zero and the
            // facing is kept.
            _targetPosition = targetPos;
            
            // Richtungsvektor zur Zielposition
            Vector3 direction = (targetPos - transform.position).normalized;
            
            // Zielgeschwindigkeit (inkl. Speed-Multiplier aus AIBehaviorConfig)
            float targetSpeed = maxSpeed * Mathf.Clamp01(speedMultiplier);
            // These methods blend with Time.deltaTime and must be called every frame. Between
            // calls _velocity is kept unchanged, so the ship keeps coasting. With acceleration 10
            // at 60 fps, each call closes about 16 % of the gap, and Lerp clamps the factor at 1.
            Vector3 targetVelocity = direction * targetSpeed;
            
            // Smooth Acceleration
            _velocity = Vector3.Lerp(_velocity, targetVelocity, acceleration * Time.deltaTime);
            
            // Rotation zur Bewegungsrichtung
            if (direction != Vector3.zero)
            {
                _targetRotation = Quaternion.LookRotation(direction);
            }
        }

        /// <summary>
        /// Stoppt die Bewegung (Space-Physik mit Drag).
        /// </summary>
        public void Stop()
        {
            // Each call brakes by one step only. With drag 2 at 60 fps, about 3 % of the speed is
            // removed per call.
            _targetPosition = null;
            
            // Drag bremst allmählich aus
            _velocity = Vector3.Lerp(_velocity, Vector3.zero, drag * Time.deltaTime);
        }

        /// <summary>
        /// Bewegt das Schiff in eine bestimmte Richtung (z.B. für Orbit oder Evade).
        /// </summary>
        public void MoveInDirection(Vector3 direction, float speedMultiplier = 1f)
        {
            _targetPosition = null;
            
            // The multiplier is clamped to 0..1, so the speed never exceeds maxSpeed. Lerp only
            // mixes vectors within that bound, so _velocity stays within it too.
            Vector3 targetVelocity = direction.normalized * maxSpeed * Mathf.Clamp01(speedMultiplier);
            _velocity = Vector3.Lerp(_velocity, targetVelocity, acceleration * Time.deltaTime);
            
            // LookRotation needs a non-zero vector; otherwise the last facing is kept.
            if (direction != Vector3.zero)
            {
                _targetRotation = Quaternion.LookRotation(direction);
            }
        }

        /// <summary>
        /// Dreht zum Ziel, ohne sich zu bewegen (nur Rotation).
        /// </summary>
        public void LookAt(Vector3 target)
        {
            Vector3 direction = (target - transform.position).normalized;
            if (direction != Vector3.zero)
            {
                _targetRotation = Quaternion.LookRotation(direction);
            }
        }

        // ---- FixedUpdate: Physics-Simulation ----

        void FixedUpdate()
        {
            // Geschwindigkeit auf Position anwenden
            if (_velocity.sqrMagnitude > 0.001f)
            {
                Vector3 newPosition = _rb.position + _velocity * Time.fixedDeltaTime;
                _rb.MovePosition(newPosition);
            }
            
            // Rotation sanft interpolieren
            _rb.MoveRotation(Quaternion.Slerp(_rb.rotation, _targetRotation, rotationSpeed * Time.fixedDeltaTime));
        }

        // ---- Hilfsmethoden ----

        /// <summary>
        /// Prüft, ob das Schiff das Ziel erreicht hat (innerhalb Arrival-Distance).
        /// </summary>
        public bool HasReachedTarget(float arrivalDistance = 5f)
        {
            // Having no point target counts as arrived.
            if (!_targetPosition.HasValue) return true;
            return Vector3.Distance(transform.position, _targetPosition.Value) <= arrivalDistance;
        }
    }
}
