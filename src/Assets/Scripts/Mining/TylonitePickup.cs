using UnityEngine;

namespace BrasaVia.Mining
{
    /// <summary>
    /// Tylonite-Kristall Pickup: Brennstoff/Ladung.
    /// Fliegt ins Cargo (noch kein Cargo-System → kurze Meldung).
    ///
    /// Setup:
    /// 1. GameObject mit MeshRenderer (dunkelgrün, kleiner Würfel) + BoxCollider (isTrigger = true)
    /// 2. TylonitePickup.cs anhängen
    /// 3. prefabs/Pickup/TylonitePickup.prefab erstellen
    /// </summary>
    [RequireComponent(typeof(Collider))]
    public class TylonitePickup : MonoBehaviour
    {
        [Header("Tylonite-Menge")]
        [Tooltip("Tylonite das beim Aufsammeln gutgeschrieben wird")]
        public float tyloniteAmount = 25f;

        [Header("VFX / Verhalten")]
        [Tooltip("Wie lange das Pickup in der Welt bleibt bevor es verschwindet")]
        public float lifetime = 30f;
        [Tooltip("Sanfte Rotation für visuellen Effekt")]
        public float rotationSpeed = 45f;

        private void Start()
        {
            // Forces trigger mode so OnTriggerEnter fires even with a solid collider; the pickup
            // removes itself after lifetime seconds.
            GetComponent<Collider>().isTrigger = true;
            Destroy(gameObject, lifetime);
        }

        private void Update()
        {
            // Degrees per second around world up, frame-rate independent.
            transform.Rotate(Vector3.up, rotationSpeed * Time.deltaTime, Space.World);
        }

        private void OnTriggerEnter(Collider other)
        {
            // A tagged collider or one under a tagged root both count, so hitting any part of the
            // ship works.
            if (!other.CompareTag("Player") && !other.transform.root.CompareTag("Player")) return;   // nur der Spieler sammelt auf
            // Kein Cargo-System vorhanden — Debug-Meldung
            Debug.Log($"[TylonitePickup] +{tyloniteAmount:F0} Tylonite aufgesammelt (noch kein Cargo-System)");
        }
    }
}
