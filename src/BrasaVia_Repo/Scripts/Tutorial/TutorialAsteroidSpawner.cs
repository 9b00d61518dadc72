/*
 * Spawns asteroids as children of this object each time it is enabled and destroys all its
 * children when it is disabled. Each asteroid gets a random prefab from the list, a position in a
 * flattened sphere around spawnCenter, a random rotation and scale, and a RadarBlipMarker set to
 * the asteroid type.
 */
using System.Collections.Generic;
using UnityEngine;
using BrasaVia.UI;

namespace BrasaVia.Tutorial
{
    /// <summary>
    /// Spawnt zufällige Asteroiden beim Start des Tutorials.
    /// Befindet sich auf den "Asteroiden" GameObject in der Tutorial-Szene.
    /// </summary>
    public class TutorialAsteroidSpawner : MonoBehaviour
    {
        [Header("Spawn-Konfiguration")]
        [Tooltip("Liste von Asteroiden-Prefabs. Wird zufällig ausgewählt beim Spawnen.")]
        [SerializeField] private List<GameObject> asteroidPrefabs = new List<GameObject>();
        [SerializeField] private int asteroidCount = 5;
        [SerializeField] private float spawnRadius = 50f;
        [SerializeField] private Vector3 spawnCenter = Vector3.zero;

        [Header("Zufällige Skalierung")]
        [SerializeField] private float scaleMin = 6f;
        [SerializeField] private float scaleMax = 12f;

        private void OnEnable()
        {
            SpawnAsteroids();
        }

        private void OnDisable()
        {
            ClearAsteroids();
        }

        private void SpawnAsteroids()
        {
            if (asteroidPrefabs == null || asteroidPrefabs.Count == 0)
            {
                Debug.LogWarning("TutorialAsteroidSpawner: Keine Asteroiden-Prefabs zugewiesen!");
                return;
            }

            for (int i = 0; i < asteroidCount; i++)
            {
                // Wähle ein zufälliges Prefab aus der Liste
                GameObject selectedPrefab = asteroidPrefabs[Random.Range(0, asteroidPrefabs.Count)];
                
                if (selectedPrefab == null)
                {
                    Debug.LogWarning("TutorialAsteroidSpawner: Prefab an Index ist null, überspringe...");
                    // An empty slot skips this iteration without retrying, so fewer than
                    // asteroidCount asteroids can appear.
                    continue;
                }

                // Zufällige Position im Radius
                Vector3 randomPosition = Random.insideUnitSphere * spawnRadius;
                // Only the vertical offset shrinks: with a radius of 50 the spread reaches 50
                // horizontally but only 15 vertically.
                randomPosition.y *= 0.3f; // Etwas flache Verteilung für Gameplay
                Vector3 spawnPosition = transform.position + spawnCenter + randomPosition;

                // Zufällige Rotation
                Quaternion randomRotation = Random.rotation;

                // Asteroid instanziieren - direkt unter Asteroiden
                GameObject asteroid = Instantiate(selectedPrefab, spawnPosition, randomRotation, transform);
                
                // Zufällige Skalierung
                float scale = Random.Range(scaleMin, scaleMax);
                // Replaces the prefab's own scale with one uniform value between scaleMin and
                // scaleMax.
                asteroid.transform.localScale = Vector3.one * scale;

                // Füge RadarBlipMarker hinzu (für Radar-Anzeige)
                var blipMarker = asteroid.GetComponent<BrasaVia.UI.RadarBlipMarker>();
                // Reuses a marker already on the prefab rather than adding a second one.
                if (blipMarker == null)
                {
                    blipMarker = asteroid.AddComponent<BrasaVia.UI.RadarBlipMarker>();
                }
                blipMarker.blipType = BrasaVia.UI.RadarBlipType.Asteroid;
            }
        }

        private void ClearAsteroids()
        {
            foreach (Transform child in transform)
            {
                // Destroys every child, including any not spawned here; Unity removes them at the
                // end of the frame.
                Destroy(child.gameObject);
            }
        }
    }
}
