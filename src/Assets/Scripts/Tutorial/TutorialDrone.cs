/*
 * Moves a tutorial target drone in a horizontal circle around its spawn point while it spins about
 * its own up axis. When its required Health component raises OnDeath, the drone spawns an optional
 * explosion, reports to TutorialMission and destroys itself. The death handler is subscribed in
 * Awake and removed in OnDestroy.
 */
using UnityEngine;
using BrasaVia.Weapons;

namespace BrasaVia.Tutorial
{
    [RequireComponent(typeof(Health))]
    public class TutorialDrone : MonoBehaviour
    {
        [Header("Bewegung")]
        [SerializeField] private float hoverSpeed  = 2f;
        /// <summary>
        /// Radius in world units of the circle around the start position.
        /// </summary>
        [SerializeField] private float hoverRadius = 10f;
        [SerializeField] private float rotationSpeed = 30f;

        [Header("VFX (Optional)")]
        [SerializeField] private ParticleSystem thrusterFX;
        [SerializeField] private GameObject     explosionPrefab;

        private Vector3 _startPosition;
        private float   _hoverTime;
        private Health  _health;

        private void Awake()
        {
            _health = GetComponent<Health>();

            if (_health != null)
            {
                _health.OnDeath += OnDeath;
            }
        }

        private void Start()
        {
            _startPosition = transform.position;
            // A random starting phase over a full turn keeps several drones from circling in step.
            _hoverTime = Random.Range(0f, Mathf.PI * 2f);

            // Thruster-Effekt starten
            if (thrusterFX != null && !thrusterFX.isPlaying)
            {
                thrusterFX.Play();
            }
        }

        private void Update()
        {
            Hover();
            RotateSlowly();
        }

        private void OnDestroy()
        {
            if (_health != null)
            {
                _health.OnDeath -= OnDeath;
            }
        }

        /// <summary>
        /// Bewegt die Drohne sanft im Kreis.
        /// </summary>
        private void Hover()
        {
            // The angle grows by hoverSpeed per second; at 2, one lap takes π, about 3.14 seconds.
            _hoverTime += Time.deltaTime * hoverSpeed;

            // Kreisbewegung um den Startpunkt
            float x = Mathf.Sin(_hoverTime) * hoverRadius;
            // Sine on x and cosine on z trace the circle in the XZ plane, leaving height
            // unchanged.
            float z = Mathf.Cos(_hoverTime) * hoverRadius;

            // The target point moves around the circle while the drone only eases toward it.
            Vector3 targetPos = _startPosition + new Vector3(x, 0, z);

            // Smooth movement
            transform.position = Vector3.Lerp(transform.position, targetPos, Time.deltaTime * 0.5f);
        }

        /// <summary>
        /// Dreht die Drohne langsam um ihre eigene Achse.
        /// </summary>
        private void RotateSlowly()
        {
            transform.Rotate(Vector3.up, rotationSpeed * Time.deltaTime, Space.Self);
        }

        private void OnDeath()
        {
            // 1. Explosions-Effekt
            if (explosionPrefab != null)
            {
                Instantiate(explosionPrefab, transform.position, Quaternion.identity);
            }

            // 2. Benachrichtige Tutorial-Mission
            if (TutorialMission.Instance != null)
            {
                // The mission is notified before Destroy, so it still receives a live object.
                TutorialMission.Instance.OnDroneDestroyed(gameObject);
            }

            // 3. Drohne zerstören
            Destroy(gameObject);
        }
    }
}
