/*
 * Keeps up to maxAsteroids asteroids of a single resource type in a box and replaces destroyed
 * ones after respawnDelay. Start spawns the full set. Each asteroid's Health.OnDeath then adds a
 * due time to a queue. Update spawns one asteroid per due entry and drops destroyed references,
 * which frees room under the cap checked by SpawnSingleAsteroid. Every asteroid gets the amount
 * baseResourceAmount × resourceAmountMultiplier, a radar marker and a random size factor.
 */
using UnityEngine;
using BrasaVia.Weapons;
using BrasaVia.UI;
using System.Collections.Generic;

namespace BrasaVia.Mining {
    /// <summary>
    /// Asteroid-Feld mit Respawning.
    /// Spawnt Asteroiden wieder nach Zerstörung.
    /// </summary>
    public class AsteroidFieldRespawning : MonoBehaviour {
        [Header("Feld-Definition")]
        [Tooltip("Ressource die in diesem Feld spawnt")]
        public AsteroidResourceType fieldResourceType = AsteroidResourceType.Tylium;

        [Tooltip("Basis-Ressourcenmenge pro Asteroid")]
        [Min(1f)] public float baseResourceAmount = 50f;

        [Header("Spawn-Bereich")]
        public Vector3 fieldSize = new Vector3(500f, 100f, 500f);

        [Range(5, 100)]
        public int maxAsteroids = 20;

        [Header("Asteroid-Prefab")]
        public GameObject asteroidPrefab;

        [Header("Ressourcen-Menge")]
        [Tooltip("PvP-Felder: 2-5x für reichere Ressourcen")]
        [Range(0.5f, 10f)]
        public float resourceAmountMultiplier = 1f;

        [Header("Respawning")]
        [Tooltip("Aktiviert automatisches Respawning")]
        public bool enableRespawning = true;

        [Tooltip("Zeit in Sekunden bis Asteroiden respawnen")]
        [Range(10f, 300f)]
        public float respawnDelay = 60f;

        [Header("Visuals")]
        public bool showGizmos = true;

        /// <summary>
        /// Stale entries for destroyed asteroids stay until Update prunes them, and until then they
        /// count toward the cap.
        /// </summary>
        private List<GameObject> _activeAsteroids = new List<GameObject>();
        /// <summary>
        /// Holds absolute Time.time due times in the order the asteroids died.
        /// </summary>
        private Queue<float> _respawnQueue = new Queue<float>();

        private void Start() {
            if (ValidateSetup()) {
                SpawnInitialAsteroids();
            }
        }

        private void Update() {
            // While disabled, queued entries and stale references both wait until respawning is
            // enabled again.
            if (!enableRespawning) return;

            // Respawn-Queue verarbeiten
            while (_respawnQueue.Count > 0 && Time.time >= _respawnQueue.Peek()) {
                _respawnQueue.Dequeue();
                SpawnSingleAsteroid();
            }

            // Veraltete Referenzen aufräumen
            _activeAsteroids.RemoveAll(a => a == null);
        }

        private bool ValidateSetup() {
            if (asteroidPrefab == null) {
                // Without a prefab, neither spawning nor respawning starts.
                Debug.LogError($"[AsteroidFieldRespawning] {gameObject.name}: Kein Prefab!");
                return false;
            }
            return true;
        }

        private void SpawnInitialAsteroids() {
            for (int i = 0; i < maxAsteroids; i++) {
                SpawnSingleAsteroid();
            }

            Debug.Log($"[AsteroidFieldRespawning] {maxAsteroids}x {fieldResourceType} gespawnt " +
                      $"(Multiplier: {resourceAmountMultiplier}x)");
        }

        private void SpawnSingleAsteroid() {
            // Keeps the live count at maxAsteroids or below.
            if (_activeAsteroids.Count >= maxAsteroids) return;

            Vector3 randomPos = transform.position + new Vector3(
                Random.Range(-fieldSize.x / 2f, fieldSize.x / 2f),
                Random.Range(-fieldSize.y / 2f, fieldSize.y / 2f),
                Random.Range(-fieldSize.z / 2f, fieldSize.z / 2f)
            );

            Quaternion randomRot = Random.rotation;

            GameObject asteroid = Instantiate(asteroidPrefab, randomPos, randomRot, transform);
            // The suffix is the current list size, so names can repeat after respawns.
            asteroid.name = $"{fieldResourceType}_Asteroid_{_activeAsteroids.Count:D3}";

            // Initialisiere Ressourcenmenge
            AsteroidContent content = asteroid.GetComponent<AsteroidContent>();
            if (content != null) {
                // With base 50 and multiplier 3 the stored amount is 150, before the skill
                // multiplier applied on read.
                float finalAmount = baseResourceAmount * resourceAmountMultiplier;
                content.Initialize(fieldResourceType, finalAmount);
            }

            // RadarBlipMarker
            var blipMarker = asteroid.GetComponent<RadarBlipMarker>();
            if (blipMarker == null) {
                blipMarker = asteroid.AddComponent<RadarBlipMarker>();
            }
            blipMarker.blipType = RadarBlipType.Asteroid;

            // Respawn-Callback
            var health = asteroid.GetComponent<Health>();
            // Attached only if respawning is on at spawn time, so asteroids spawned while it is
            // off never schedule a replacement.
            if (health != null && enableRespawning) {
                health.OnDeath += () => OnAsteroidDestroyed(asteroid);
            }

            // Scale-Variation
            float scaleVariation = Random.Range(0.8f, 1.2f);
            // Multiplies the prefab's own scale by a factor between 0.8 and 1.2.
            asteroid.transform.localScale *= scaleVariation;

            _activeAsteroids.Add(asteroid);
        }

        /// <summary>
        /// Only a due time is queued; the replacement gets a new position, so the asteroid argument
        /// is not needed.
        /// </summary>
        private void OnAsteroidDestroyed(GameObject asteroid) {
            // Respawn in Queue einplanen
            _respawnQueue.Enqueue(Time.time + respawnDelay);
        }

        private void OnDrawGizmos() {
            if (!showGizmos) return;

            Gizmos.color = GetFieldColor();
            Gizmos.DrawWireCube(transform.position, fieldSize);
        }

        private Color GetFieldColor() {
            // Types not listed, including Empty and QuestItem, draw the field box in gray.
            return fieldResourceType switch {
                AsteroidResourceType.Tylium => Color.yellow,
                AsteroidResourceType.Titanium => new Color(0.6f, 0f, 1f),
                AsteroidResourceType.Tylonite => Color.blue,
                AsteroidResourceType.VoidCrystal => new Color(0f, 1f, 0.8f),
                _ => Color.gray
            };
        }
    }
}
