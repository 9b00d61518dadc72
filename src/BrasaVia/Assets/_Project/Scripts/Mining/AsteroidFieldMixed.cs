/*
 * Keeps up to asteroidCount asteroids in a box, each given a resource type drawn by weight from
 * resourceDistribution. Start checks the setup, sums the weights once, spawns the first set and
 * logs how many of each type appeared. With respawning on, each asteroid's Health.OnDeath adds a
 * due time respawnDelay seconds ahead to a queue. Update spawns one asteroid per due entry and
 * drops destroyed references from the active list, whose size is the cap SpawnSingleAsteroid
 * checks. While respawnDelay stays unchanged, due times enter in ascending order, so looking only
 * at the head of the queue is enough.
 */
using UnityEngine;
using System.Collections.Generic;
using BrasaVia.UI;
using BrasaVia.Weapons;

namespace BrasaVia.Mining {
    /// <summary>
    /// Mixed Asteroid Field mit gewichteter Ressourcen-Verteilung und Respawning.
    /// </summary>
    public class AsteroidFieldMixed : MonoBehaviour {
        [System.Serializable]
        public class ResourceSpawnEntry {
            [Tooltip("Ressourcentyp für diesen Eintrag")]
            public AsteroidResourceType resourceType = AsteroidResourceType.Tylium;

            [Tooltip("Basis-Ressourcenmenge")]
            [Min(1f)]
            public float baseAmount = 50f;

            [Tooltip("Gewichtung (höher = häufiger). Beispiel: 60 = 60%")]
            [Range(0f, 100f)]
            public float spawnWeight = 50f;

            [Tooltip("Multiplier nur für diesen Typ (z.B. 0.5x für geringe Vorkommen)")]
            [Range(0.1f, 5f)]
            public float amountMultiplier = 1f;
        }

        [Header("Feld-Definition")]
        [Tooltip("Name des Felds (z.B. 'Starter Field Alpha')")]
        public string fieldName = "Mixed Asteroid Field";

        [Header("Spawn-Bereich")]
        public Vector3 fieldSize = new Vector3(300f, 80f, 300f);

        [Range(5, 100)]
        public int asteroidCount = 25;

        [Header("Asteroid-Prefab")]
        public GameObject asteroidPrefab;

        [Header("Ressourcen-Verteilung")]
        [Tooltip("Liste aller möglichen Ressourcentypen in diesem Feld")]
        public ResourceSpawnEntry[] resourceDistribution = new ResourceSpawnEntry[]
        {
            new ResourceSpawnEntry { resourceType = AsteroidResourceType.Tylium, baseAmount = 50f, spawnWeight = 50f, amountMultiplier = 0.8f },
            new ResourceSpawnEntry { resourceType = AsteroidResourceType.Titanium, baseAmount = 50f, spawnWeight = 30f, amountMultiplier = 0.7f },
            new ResourceSpawnEntry { resourceType = AsteroidResourceType.Tylonite, baseAmount = 50f, spawnWeight = 15f, amountMultiplier = 1f },
            new ResourceSpawnEntry { resourceType = AsteroidResourceType.Empty, baseAmount = 0f, spawnWeight = 5f, amountMultiplier = 0f }
        };

        [Header("Respawning")]
        public bool enableRespawning = true;

        [Range(30f, 300f)]
        public float respawnDelay = 90f;

        [Header("Visuals")]
        public bool showGizmos = true;
        public Color fieldGizmoColor = Color.white;

        /// <summary>
        /// May hold references to destroyed asteroids until Update prunes them; its count is what
        /// the spawn cap compares against.
        /// </summary>
        private List<GameObject> _activeAsteroids = new List<GameObject>();
        /// <summary>
        /// Absolute Time.time values, one for each pending respawn.
        /// </summary>
        private Queue<float> _respawnQueue = new Queue<float>();
        /// <summary>
        /// Computed once in Start; later changes to spawnWeight are not reflected here.
        /// </summary>
        private float _totalWeight = 0f;

        private void Start() {
            if (ValidateSetup()) {
                CalculateTotalWeight();
                SpawnInitialAsteroids();
            }
        }

        private void Update() {
            // While disabled, neither respawning nor pruning happens; queued due times wait until
            // respawning is enabled again.
            if (!enableRespawning) return;

            // Respawn-Queue verarbeiten
            while (_respawnQueue.Count > 0 && Time.time >= _respawnQueue.Peek()) {
                _respawnQueue.Dequeue();
                SpawnSingleAsteroid();
            }

            // Zerstörte Asteroiden entfernen
            _activeAsteroids.RemoveAll(a => a == null);
        }

        private bool ValidateSetup() {
            if (asteroidPrefab == null) {
                Debug.LogError($"[AsteroidFieldMixed] {fieldName}: Kein Asteroid-Prefab!");
                return false;
            }

            // Without any rows there is nothing to draw from, so setup stops here.
            if (resourceDistribution == null || resourceDistribution.Length == 0) {
                Debug.LogError($"[AsteroidFieldMixed] {fieldName}: Keine Ressourcen-Verteilung!");
                return false;
            }

            return true;
        }

        private void CalculateTotalWeight() {
            _totalWeight = 0f;
            foreach (var entry in resourceDistribution) {
                _totalWeight += entry.spawnWeight;
            }
        }

        private void SpawnInitialAsteroids() {
            for (int i = 0; i < asteroidCount; i++) {
                SpawnSingleAsteroid();
            }

            LogSpawnStatistics();
        }

        private void SpawnSingleAsteroid() {
            // The first spawn fills the field to asteroidCount; later respawns only fill slots
            // freed by pruning.
            if (_activeAsteroids.Count >= asteroidCount) return;

            // Zufällige Position im Feld
            Vector3 spawnPos = transform.position + new Vector3(
                Random.Range(-fieldSize.x / 2f, fieldSize.x / 2f),
                Random.Range(-fieldSize.y / 2f, fieldSize.y / 2f),
                Random.Range(-fieldSize.z / 2f, fieldSize.z / 2f)
            );

            Quaternion randomRot = Random.rotation;

            // The asteroid is created before its resource is chosen, so it exists even when no row
            // is selected.
            GameObject asteroid = Instantiate(asteroidPrefab, spawnPos, randomRot, transform);

            // Ressource aus Verteilung auswählen
            ResourceSpawnEntry selectedResource = SelectRandomResource();

            if (selectedResource != null) {
                // The suffix is the current list size, so a respawned asteroid can get the same
                // name as one still alive or already destroyed.
                asteroid.name = $"{selectedResource.resourceType}_Asteroid_{_activeAsteroids.Count:D3}";

                // Initialisiere Ressourcenmenge
                AsteroidContent content = asteroid.GetComponent<AsteroidContent>();
                if (content != null) {
                    // With the default Titanium row, 50 × 0.7 stores 35.
                    float finalAmount = selectedResource.baseAmount * selectedResource.amountMultiplier;
                    content.Initialize(selectedResource.resourceType, finalAmount);
                }

                // Radar Blip Marker
                var blipMarker = asteroid.GetComponent<RadarBlipMarker>();
                if (blipMarker == null) {
                    blipMarker = asteroid.AddComponent<RadarBlipMarker>();
                }
                blipMarker.blipType = RadarBlipType.Asteroid;

                // Respawn-Callback registrieren
                var health = asteroid.GetComponent<Health>();
                if (health != null && enableRespawning) {
                    // The lambda captures this asteroid; it is only attached if respawning is on
                    // at spawn time, so asteroids spawned while it is off never schedule a
                    // replacement.
                    health.OnDeath += () => OnAsteroidDestroyed(asteroid);
                }
            }
            else {
                // Mainly reached when all weights are zero; such an asteroid keeps the prefab's
                // content and gets no radar marker or respawn callback here.
                asteroid.name = $"Empty_Asteroid_{_activeAsteroids.Count:D3}";
            }

            // Scale-Variation
            float scaleVariation = Random.Range(0.7f, 1.3f);
            // The size factor ranges from 0.7 to 1.3.
            asteroid.transform.localScale *= scaleVariation;

            _activeAsteroids.Add(asteroid);
        }

        private ResourceSpawnEntry SelectRandomResource() {
            if (_totalWeight <= 0f) return null;

            // Walks the running sum until it reaches the drawn value; with the defaults and a draw
            // of 62, the sums go 50 and then 80, which selects Titanium.
            float randomValue = Random.Range(0f, _totalWeight);
            float cumulative = 0f;

            foreach (var entry in resourceDistribution) {
                cumulative += entry.spawnWeight;
                if (randomValue <= cumulative) {
                    return entry;
                }
            }

            // Fallback: Erste nicht-leere Ressource
            foreach (var entry in resourceDistribution) {
                if (entry.resourceType != AsteroidResourceType.Empty) {
                    return entry;
                }
            }

            return null;
        }

        private void OnAsteroidDestroyed(GameObject asteroid) {
            // Respawn in Queue einplanen
            _respawnQueue.Enqueue(Time.time + respawnDelay);
        }

        private void LogSpawnStatistics() {
            Dictionary<AsteroidResourceType, int> stats = new Dictionary<AsteroidResourceType, int>();

            foreach (var asteroid in _activeAsteroids) {
                if (asteroid == null) continue;

                AsteroidContent content = asteroid.GetComponent<AsteroidContent>();
                if (content != null) {
                    if (!stats.ContainsKey(content.resourceType)) {
                        stats[content.resourceType] = 0;
                    }
                    stats[content.resourceType]++;
                }
            }

            string statsLog = $"[AsteroidFieldMixed] '{fieldName}' gespawnt:\n";
            foreach (var stat in stats) {
                // The percentage is taken against asteroidCount rather than the counted total; 12
                // Tylium out of 25 gives 48.0%, and asteroids without AsteroidContent are left
                // out.
                float percentage = (float)stat.Value / asteroidCount * 100f;
                statsLog += $"  - {stat.Key}: {stat.Value} ({percentage:F1}%)\n";
            }

            Debug.Log(statsLog);
        }

        private void OnDrawGizmos() {
            if (!showGizmos) return;

            // Unlike the single-type fields, the colour here comes from the inspector.
            Gizmos.color = fieldGizmoColor;
            Gizmos.DrawWireCube(transform.position, fieldSize);
        }
    }
}
