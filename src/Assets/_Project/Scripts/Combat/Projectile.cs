/*
 * Moves a spawned projectile in a straight line at constant speed and resolves its first hit on
 * the target layers. Initialize must run after spawning to set damage, speed, mask and direction;
 * until then the speed is zero and the projectile does not move. Each Update casts a ray exactly
 * as long as this frame's travel, so a target inside that span is hit before the projectile can
 * pass it. OnHit then routes damage to a Health or EnemyAI found in the hit object's parents.
 */
using UnityEngine;

namespace BrasaVia.Weapons
{
    /// <summary>
    /// Laser/bullet projectile.
    /// Uses Physics.Raycast forward-scan to detect hits without a Collider.
    /// Attach to any projectile prefab; initialised by the weapon at spawn time.
    /// </summary>
    public class Projectile : MonoBehaviour
    {
        [Header("Effekte")]
        [SerializeField] private GameObject impactEffectPrefab;
        [SerializeField] private TrailRenderer trail;

        // ── Private ───────────────────────────────────────────────────────────
        private float _damage;
        private float _speed;
        private LayerMask _targetMask;
        private Vector3 _direction;
        /// <summary>
        /// Seconds left before the projectile destroys itself; this counts down only on frames
        /// without a hit.
        /// </summary>
        private float _lifetime = 5f;

        // ── Public API ────────────────────────────────────────────────────────

        public void Initialize(float damage, float speed, LayerMask targetMask, Vector3 direction)
        {
            _damage     = damage;
            _speed      = speed;
            _targetMask = targetMask;
            // A zero direction stays zero, so the projectile would not move, and the guard below
            // then keeps the spawn rotation.
            _direction  = direction.normalized;

            if (_direction.sqrMagnitude > 0.0001f)
                transform.rotation = Quaternion.LookRotation(_direction);
        }

        // ── Unity Callbacks ───────────────────────────────────────────────────

        private void Update()
        {
            // For example, a speed of 80 at 0.02 s per frame gives a 1.6-unit step, and the ray
            // has the same length.
            float step = _speed * Time.deltaTime;

            if (Physics.Raycast(transform.position, _direction, out RaycastHit hit, step, _targetMask))
            {
                OnHit(hit);
                // Returning here skips the move and lifetime update, because OnHit has already
                // scheduled destruction.
                return;
            }

            transform.position += _direction * step;

            _lifetime -= Time.deltaTime;
            if (_lifetime <= 0f)
                Destroy(gameObject);
        }

        // ── Hit Handling ──────────────────────────────────────────────────────

        private void OnHit(RaycastHit hit)
        {
            // Keine lokale Schadensanwendung auf RemotePlayerShips —
            // Schaden kommt ausschließlich vom Server-DamageEvent.
            if (hit.collider.GetComponentInParent<Network.RemotePlayerShip>() == null)
            {
                // Health takes precedence over EnemyAI when both are in the parent chain.
                Health health = hit.collider.GetComponentInParent<Health>();
                if (health != null)
                    health.TakeDamage(_damage);
                else
                {
                    // Enemy-Ziel: Schaden direkt über EnemyAI (kein Health vorhanden)
                    BrasaVia.Enemys.EnemyAI enemyAI = hit.collider.GetComponentInParent<BrasaVia.Enemys.EnemyAI>();
                    if (enemyAI != null)
                        enemyAI.TakeDamage(_damage);
                }
            }

            // The effect is oriented along the surface normal at the hit point.
            if (impactEffectPrefab != null)
                Instantiate(impactEffectPrefab, hit.point, Quaternion.LookRotation(hit.normal));

            Destroy(gameObject);
        }
    }
}
