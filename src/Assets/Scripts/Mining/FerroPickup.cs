using UnityEngine;

namespace BrasaVia.Mining
{
    /// <summary>
    /// Ferro-Erz Pickup: fliegt ins Cargo (noch kein Cargo-System → kurze Meldung).
    ///
    /// Setup:
    /// 1. GameObject mit MeshRenderer (kleiner Würfel) + BoxCollider (isTrigger = true)
    /// 2. FerroPickup.cs anhängen
    /// 3. prefabs/Pickup/FerroPickup.prefab erstellen
    /// </summary>
    [RequireComponent(typeof(Collider))]
    public class FerroPickup : MonoBehaviour
    {
        [Header("Ferro-Menge")]
        [Tooltip("Ferro-Erz das beim Aufsammeln gutgeschrieben wird")]
        public float ferroAmount = 50f;

        [Header("VFX / Verhalten")]
        [Tooltip("Wie lange das Pickup in der Welt bleibt bevor es verschwindet")]
        public float lifetime = 30f;
        [Tooltip("Sanfte Rotation für visuellen Effekt")]
        public float rotationSpeed = 45f;

        private void Start()
        {
            // Forced to trigger so a solid collider in the prefab still raises OnTriggerEnter; the
            // object removes itself after lifetime seconds.
            GetComponent<Collider>().isTrigger = true;
            Destroy(gameObject, lifetime);
        }

        private void Update()
        {
            // Degrees per second around world up, independent of the pickup's own tilt.
            transform.Rotate(Vector3.up, rotationSpeed * Time.deltaTime, Space.World);
        }

        private void OnTriggerEnter(Collider other)
        {
            // Matches a tagged collider or one under a tagged root, so child colliders of the ship
            // count.
            if (!other.CompareTag("Player") && !other.transform.root.CompareTag("Player")) return;   // nur der Spieler sammelt auf
            // Kein Cargo-System vorhanden — Debug-Meldung
            Debug.Log($"[FerroPickup] +{ferroAmount:F0} Ferro-Erz aufgesammelt (noch kein Cargo-System)");
        }
    }
}
