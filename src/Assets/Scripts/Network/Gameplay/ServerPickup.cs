using UnityEngine;

namespace BrasaVia.Network
{
    /// <summary>
    /// Server-autoritäres Container-Pickup: Objekt trägt EntityId (gesetzt von
    /// WorldEntityGhost). Bei Kontakt mit dem Spieler sendet der Client
    /// MsgPickupReq (gedrosselt); der Server entscheidet über die Aufnahme.
    /// </summary>
    [RequireComponent(typeof(Collider))]
    public class ServerPickup : MonoBehaviour
    {
        /// <summary>Server-Entity-ID der Instanz.</summary>
        [HideInInspector] public uint EntityId;

        [Tooltip("Sanfte Rotation (rein visuell).")]
        public float rotationSpeed = 45f;

        /// <summary>Mindestabstand zwischen zwei Pickup-Requests (Sekunden);
        /// begrenzt den Request-Strom bei Dauerkontakt.</summary>
        private const float RetryIntervalSec = 1f;
        private float _nextRequestAt;

        private void Start()
        {
            GetComponent<Collider>().isTrigger = true;
        }

        private void Update()
        {
            transform.Rotate(Vector3.up, rotationSpeed * Time.deltaTime, Space.World);
        }

        /// <summary>Auto-Pickup bei Kontakt mit dem Spieler.</summary>
        private void OnTriggerEnter(Collider other)
        {
            TryRequest(other);
        }

        private void OnTriggerStay(Collider other)
        {
            TryRequest(other);
        }

        private void TryRequest(Collider other)
        {
            // EntityId 0 means no server instance has been assigned yet, so no request is sent.
            if (EntityId == 0) return;
            if (Time.time < _nextRequestAt) return;
            // The tag is checked on the collider or its root, so child colliders of the player
            // object also count.
            if (!other.CompareTag("Player") && !other.transform.root.CompareTag("Player")) return;
            // The timer is set before sending, so Enter and Stay in the same frame produce one
            // request. Under sustained contact this gives at most one request per second.
            _nextRequestAt = Time.time + RetryIntervalSec;
            ZoneClient.Instance?.SendPickupRequest(EntityId);
        }
    }
}
