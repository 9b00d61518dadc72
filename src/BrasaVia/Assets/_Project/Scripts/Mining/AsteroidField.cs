/*
 * Fills a box centred on this object with asteroidCount copies of one prefab when the scene
 * starts. All of them get the same resource type and the amount baseResourceAmount ×
 * resourceAmountMultiplier. Each copy is parented to this field, placed and rotated at random,
 * tagged for radar as an asteroid and given a random size factor. Asteroids are spawned once;
 * nothing here replaces destroyed ones. In the editor the box is drawn in a colour chosen by the
 * resource type.
 */
using UnityEngine;
using BrasaVia.Weapons;
using BrasaVia.UI;

namespace BrasaVia.Mining {
    public class AsteroidField : MonoBehaviour {
        [Header("Feld-Definition")]
        [Tooltip("Ressource die in diesem Feld spawnt (alle Asteroiden haben diesen Typ)")]
        public AsteroidResourceType fieldResourceType = AsteroidResourceType.Tylium;

        [Tooltip("Basis-Ressourcenmenge pro Asteroid")]
        [Min(1f)] public float baseResourceAmount = 50f;

        [Header("Spawn-Bereich")]
        [Tooltip("Größe des Felds (Box)")]
        public Vector3 fieldSize = new Vector3(500f, 100f, 500f);

        [Tooltip("Anzahl Asteroiden im Feld")]
        [Range(5, 100)]
        public int asteroidCount = 20;

        [Header("Asteroid-Prefabs")]
        [Tooltip("Basis-Asteroid-Prefab (MUSS Health + Asteroid + AsteroidContent haben)")]
        public GameObject asteroidPrefab;

        [Header("Ressourcen-Menge")]
        [Tooltip("Multiplikator für Ressourcenmenge (PvP-Felder: höher setzen, z.B. 2-5x)")]
        [Range(0.5f, 10f)]
        public float resourceAmountMultiplier = 1f;

        [Header("Visuals")]
        [Tooltip("Optional: Zeige Feld-Grenzen im Editor")]
        public bool showGizmos = true;

        private void Start() {
            if (asteroidPrefab == null) {
                Debug.LogError($"[AsteroidField] {gameObject.name}: Kein Asteroid-Prefab zugewiesen!");
                // Without a prefab, no asteroids are spawned at all.
                return;
            }
            SpawnAsteroids();
        }

        private void SpawnAsteroids() {
            for (int i = 0; i < asteroidCount; i++) {
                Vector3 randomPos = transform.position + new Vector3(
                    Random.Range(-fieldSize.x / 2f, fieldSize.x / 2f),
                    Random.Range(-fieldSize.y / 2f, fieldSize.y / 2f),
                    Random.Range(-fieldSize.z / 2f, fieldSize.z / 2f)
                );

                Quaternion randomRot = Random.rotation;

                GameObject asteroid = Instantiate(asteroidPrefab, randomPos, randomRot, transform);
                // D3 pads the index to three digits, so index 7 in a Tylium field becomes
                // "Tylium_Asteroid_007".
                asteroid.name = $"{fieldResourceType}_Asteroid_{i:D3}";

                // Initialisiere Ressourcenmenge
                AsteroidContent content = asteroid.GetComponent<AsteroidContent>();
                if (content != null) {
                    // With base 50 and multiplier 2 the stored amount is 100, before
                    // AsteroidContent applies the skill multiplier on read.
                    float finalAmount = baseResourceAmount * resourceAmountMultiplier;
                    content.Initialize(fieldResourceType, finalAmount);
                } else {
                    Debug.LogWarning($"[AsteroidField] Asteroid-Prefab hat keine AsteroidContent-Komponente!");
                }

                // Automatischer RadarBlipMarker
                var blipMarker = asteroid.GetComponent<RadarBlipMarker>();
                if (blipMarker == null) {
                    // Added when the prefab lacks one, so every spawned asteroid gets a radar
                    // marker.
                    blipMarker = asteroid.AddComponent<RadarBlipMarker>();
                }
                blipMarker.blipType = RadarBlipType.Asteroid;

                // Random Scale-Variation
                float scaleVariation = Random.Range(0.8f, 1.2f);
                // Multiplies the prefab's own scale, so a prefab scale of 2 ends up between 1.6
                // and 2.4.
                asteroid.transform.localScale *= scaleVariation;
            }

            Debug.Log($"[AsteroidField] {asteroidCount}x {fieldResourceType}-Asteroiden gespawnt (Multiplier: {resourceAmountMultiplier}x)");
        }

        private void OnDrawGizmos() {
            if (!showGizmos) return;

            Gizmos.color = GetFieldColor();
            // The wire box uses fieldSize and is axis-aligned, matching the area used for spawn
            // positions.
            Gizmos.DrawWireCube(transform.position, fieldSize);
        }

        private Color GetFieldColor() {
            // These match the scan colours in AsteroidContent for the types listed; Empty and
            // QuestItem fields draw gray.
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
