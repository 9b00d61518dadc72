/*
 * Spins an asteroid every frame and, when its required Health component raises OnDeath, runs the
 * destruction sequence. It spawns an optional effect, asks the scene's DropManager for the drop
 * described by a sibling AsteroidContent, and pushes that drop away. It then tells a parent
 * AsteroidFieldSpawner and finally fractures or destroys the object. The handler added in Awake is
 * removed again in OnDestroy, so the Health event keeps no handler for this component once it is
 * gone.
 */
using UnityEngine;
using BrasaVia.Weapons;

namespace BrasaVia.Mining {
    [RequireComponent(typeof(Health))]
    public class Asteroid : MonoBehaviour {
        [Header("Rotation")]
        [Tooltip("Zufällige Rotation pro Achse")]
        [SerializeField] private Vector3 rotationSpeed = new Vector3(5f, 10f, 3f);

        [Header("Drop-Physik")]
        [Tooltip("Kraft mit der das Drop weggeschleudert wird")]
        [SerializeField] private float launchForce = 3f;
        [Tooltip("Zufällige Angular Velocity für das Drop")]
        [SerializeField] private float angularVelocity = 2f;

        [Header("VFX")]
        [SerializeField] private GameObject destructionFXPrefab;

        private Health _health;
        private AsteroidContent _content;

        private void Awake() {
            _health = GetComponent<Health>();
            // AsteroidContent is optional; without it OnDeath only logs a warning and no drop is
            // spawned.
            _content = GetComponent<AsteroidContent>();

            if (_health != null) {
                _health.OnDeath += OnDeath;
            }
        }

        private void Update() {
            transform.Rotate(rotationSpeed * Time.deltaTime, Space.Self);
        }

        private void OnDestroy() {
            if (_health != null) {
                _health.OnDeath -= OnDeath;
            }
        }

        private void OnDeath() {
            if (destructionFXPrefab != null) {
                GameObject fx = Object.Instantiate(destructionFXPrefab, transform.position, Quaternion.identity);
                // Scaled from the asteroid's world scale so larger asteroids get larger effects; a
                // lossy scale of 3 gives an effect scale of 6.
                fx.transform.localScale = transform.lossyScale * 2f;

                var particleSystem = fx.GetComponent<ParticleSystem>();
                if (particleSystem != null) {
                    // Waits for the system's duration plus the longest start lifetime so the last
                    // particles can fade out first; a duration of 2 s with lifetime up to 1.5 s
                    // removes the effect after 3.5 s.
                    Object.Destroy(fx, particleSystem.main.duration + particleSystem.main.startLifetime.constantMax);
                } else {
                    Object.Destroy(fx, 5f);
                }
            }

            if (_content != null) {
                Debug.Log($"[Asteroid] {gameObject.name}: Spawne Drop via DropManager...");
                // Drops depend on a DropManager existing in the scene; without one nothing spawns
                // and an error is logged.
                if (DropManager.Instance != null) {
                    GameObject spawnedDrop = DropManager.Instance.SpawnDrop(
                        _content.resourceType,
                        _content.resourceAmount,
                        transform.position
                    );

                    if (spawnedDrop != null) {
                        ApplyLaunchForce(spawnedDrop);
                        Debug.Log($"[Asteroid] ✅ Drop gespawnt: {spawnedDrop.name} ({_content.resourceType})");
                    }
                    else {
                        Debug.LogWarning($"[Asteroid] DropManager konnte keinen Drop für {_content.resourceType} spawnen!");
                    }
                }
                else {
                    Debug.LogError("[Asteroid] DropManager.Instance ist NULL! Bitte DropManager in Szene hinzufügen.");
                }
            }
            else {
                Debug.LogWarning($"[Asteroid] {gameObject.name}: Keine AsteroidContent-Komponente! Kann keinen Drop spawnen.");
            }

            // The spawner is told before the object is fractured or destroyed;
            // GetComponentInParent also checks this GameObject itself.
            var spawner = GetComponentInParent<AsteroidFieldSpawner>();
            spawner?.OnAsteroidDestroyed(gameObject);

            // When a Fracture component is present it takes over removing this object; otherwise
            // the GameObject is destroyed directly.
            Fracture fracture = GetComponent<Fracture>();
            if (fracture != null) {
                fracture.FractureObject();
            } else {
                Object.Destroy(gameObject);
            }
        }

        private void ApplyLaunchForce(GameObject item) {
            Rigidbody rb = item.GetComponent<Rigidbody>();
            if (rb != null) {
                // Normalising the random point gives a random direction of unit length, so every
                // drop leaves at the same speed, launchForce.
                Vector3 launchDirection = Random.insideUnitSphere.normalized;
                rb.AddForce(launchDirection * launchForce, ForceMode.VelocityChange);
                rb.angularVelocity = Random.insideUnitSphere * angularVelocity;
            }
        }
    }
}
