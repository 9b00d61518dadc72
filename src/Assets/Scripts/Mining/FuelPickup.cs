using UnityEngine;
using BrasaVia.Core;

namespace BrasaVia.Mining
{
    /// <summary>
    /// Treibstoff-Kanister Pickup: gibt dem Spieler Treibstoff über FuelSystem.Refuel().
    ///
    /// Setup:
    /// 1. GameObject mit MeshRenderer (z.B. Würfel) + BoxCollider (isTrigger = true)
    /// 2. FuelPickup.cs anhängen
    /// 3. prefabs/Pickup/FuelPickup.prefab erstellen
    /// </summary>
    [RequireComponent(typeof(Collider))]
    public class FuelPickup : MonoBehaviour
    {
        [Header("Treibstoff-Menge")]
        [Tooltip("Treibstoff der beim Aufsammeln gutgeschrieben wird")]
        public float fuelAmount = 100f;

        [Header("VFX / Verhalten")]
        [Tooltip("Wie lange das Pickup in der Welt bleibt bevor es verschwindet")]
        public float lifetime = 30f;
        [Tooltip("Sanfte Rotation für visuellen Effekt")]
        public float rotationSpeed = 45f;

        private bool _collected;   // mehrere Collider des Schiffs: nur einmal auftanken (Destroy greift erst am Frame-Ende)

        private void Start()
        {
            GetComponent<Collider>().isTrigger = true;
            // An uncollected canister vanishes after lifetime seconds; collecting it destroys it
            // earlier.
            Destroy(gameObject, lifetime);
        }

        private void Update()
        {
            transform.Rotate(Vector3.up, rotationSpeed * Time.deltaTime, Space.World);
        }

        private void OnTriggerEnter(Collider other)
        {
            // There is no tag check: any collider with a FuelSystem on itself or a parent refuels.
            FuelSystem fs = other.GetComponentInParent<FuelSystem>();
            if (fs == null) fs = other.GetComponent<FuelSystem>();
            // The flag is checked after the lookup, so colliders without a FuelSystem never use up
            // the canister.
            if (fs == null || _collected) return;
            _collected = true;

            fs.Refuel(fuelAmount);
            Debug.Log($"[FuelPickup] +{fuelAmount:F0} Treibstoff aufgenommen.");
            Destroy(gameObject);
        }
    }
}
