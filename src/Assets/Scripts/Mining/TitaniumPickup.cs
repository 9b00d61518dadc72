using UnityEngine;

namespace BrasaVia.Mining
{
    /// <summary>
    /// Titanium-Metall Pickup: Baumaterial für Repair/Verkauf.
    /// Fliegt ins Cargo (noch kein Cargo-System → kurze Meldung).
    ///
    /// Setup:
    /// 1. GameObject mit MeshRenderer (grau, kleiner Würfel) + BoxCollider (isTrigger = true)
    /// 2. TitaniumPickup.cs anhängen
    /// 3. prefabs/Pickup/TitaniumPickup.prefab erstellen
    /// </summary>
    [RequireComponent(typeof(Collider))]
    public class TitaniumPickup : MonoBehaviour
    {
        [Header("Titanium-Menge")]
        [Tooltip("Titanium das beim Aufsammeln gutgeschrieben wird")]
        public float titaniumAmount = 50f;

        [Header("VFX / Verhalten")]
        [Tooltip("Wie lange das Pickup in der Welt bleibt bevor es verschwindet")]
        public float lifetime = 30f;
        [Tooltip("Sanfte Rotation für visuellen Effekt")]
        public float rotationSpeed = 45f;

        private void Start()
        {
            // Forced to trigger so a solid collider in the prefab still works; the pickup removes
            // itself after lifetime seconds.
            GetComponent<Collider>().isTrigger = true;
            Destroy(gameObject, lifetime);
        }

        private void Update()
        {
            // Spins at rotationSpeed degrees per second around world up, frame-rate independent.
            transform.Rotate(Vector3.up, rotationSpeed * Time.deltaTime, Space.World);
        }

        private void OnTriggerEnter(Collider other)
        {
            // Accepts a tagged collider or any collider whose root is tagged, so colliders on
            // child parts of the ship count as well.
            if (!other.CompareTag("Player") && !other.transform.root.CompareTag("Player")) return;   // nur der Spieler sammelt auf
            // Kein Cargo-System vorhanden — Debug-Meldung
            Debug.Log($"[TitaniumPickup] +{titaniumAmount:F0} Titanium aufgesammelt (für Reparaturen/Verkauf - noch kein Cargo-System)");
        }
    }
}
