using UnityEngine;
using BrasaVia.Core;

namespace BrasaVia.Mining
{
    /// <summary>
    /// Tylium-Kristall Pickup: gibt dem Spieler Treibstoff.
    ///
    /// Setup:
    /// 1. GameObject mit MeshRenderer (blauer Würfel) + BoxCollider (isTrigger = true)
    /// 2. TyliumPickup.cs anhängen
    /// 3. prefabs/Pickup/TyliumPickup.prefab erstellen
    /// </summary>
    [RequireComponent(typeof(Collider))]
    public class TyliumPickup : MonoBehaviour
    {
        [Header("Tylium-Menge")]
        [Tooltip("Tylium das beim Aufsammeln gutgeschrieben wird")]
        public float tyliumAmount = 100f;

        [Header("VFX / Verhalten")]
        [Tooltip("Wie lange das Pickup in der Welt bleibt bevor es verschwindet")]
        public float lifetime = 30f;
        [Tooltip("Sanfte Rotation für visuellen Effekt")]
        public float rotationSpeed = 45f;

        private bool _collected;   // mehrere Collider des Schiffs: nur einmal auftanken (Destroy greift erst am Frame-Ende)

        private void Start()
        {
            GetComponent<Collider>().isTrigger = true;
            // Forces trigger mode for OnTriggerEnter; an uncollected crystal vanishes after
            // lifetime seconds, a collected one earlier.
            Destroy(gameObject, lifetime);
        }

        private void Update()
        {
            // Degrees per second around world up, scaled by frame time.
            transform.Rotate(Vector3.up, rotationSpeed * Time.deltaTime, Space.World);
        }

        private void OnTriggerEnter(Collider other)
        {
            // Versuche FuelSystem zu finden (Parent oder Kind)
            FuelSystem fs = other.GetComponentInParent<FuelSystem>();
            if (fs == null) fs = other.GetComponent<FuelSystem>();

            // Only the first collider with a FuelSystem refuels; colliders without one leave the
            // crystal in place for a later touch.
            if (fs != null && !_collected)
            {
                _collected = true;
                fs.Refuel(tyliumAmount);
                Debug.Log($"[TyliumPickup] +{tyliumAmount:F0} Tylium als Treibstoff aufgenommen.");
                Destroy(gameObject);
            }
        }
    }
}
