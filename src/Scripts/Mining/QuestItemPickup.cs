using UnityEngine;

namespace BrasaVia.Mining
{
    /// <summary>
    /// Quest-Item das beim Abbau in Asteroiden spawnt.
    /// Wird vom Spieler aufgesammelt und an TutorialMission bzw. GameSession.QuestItems gemeldet.
    /// </summary>
    [RequireComponent(typeof(Collider))]
    public class QuestItemPickup : MonoBehaviour
    {
        [Header("Quest-Item")]
        [Tooltip("ID des Quest-Items (z.B. 'artifact_ancient', 'rare_ore')")]
        public string itemId = "quest_item";

        [Tooltip("Anzahl der Items (normalerweise 1)")]
        public int itemCount = 1;

        [Header("VFX / Verhalten")]
        [Tooltip("Wie lange das Pickup in der Welt bleibt bevor es verschwindet")]
        public float lifetime = 60f;

        [Tooltip("Sanfte Rotation für visuellen Effekt")]
        public float rotationSpeed = 45f;

        [Header("Optional: Visuals")]
        [Tooltip("Spezielle Farbe für Quest-Items (z.B. Cyan-Grün)")]
        public Color glowColor = new Color(0f, 1f, 0.5f);

        // Verhindert Doppeltriggern durch mehrere Collider des Schiffs (Destroy greift erst am Frame-Ende)
        private bool _collected = false;

        /// <summary>
        /// Runs once. The pickup destroys itself after lifetime seconds if nobody collects it.
        /// </summary>
        private void Start()
        {
            // Ensure collider is trigger
            Collider col = GetComponent<Collider>();
            if (col != null)
            {
                // The ship has to pass through the pickup so that OnTriggerEnter fires. Unity also
                // needs a Rigidbody on one of the two objects for this.
                col.isTrigger = true;
            }

            // Auto-destroy nach lifetime
            Destroy(gameObject, lifetime);

            // Optional: Apply glow material if available
            ApplyGlowEffect();
        }

        void Update()
        {
            // Sanfte Rotation für visuellen Effekt
            transform.Rotate(Vector3.up, rotationSpeed * Time.deltaTime, Space.World);

            // Optional: Schwebend / Bobbing
            float bobAmount = Mathf.Sin(Time.time * 2f) * 0.1f;
            // The speed oscillates, not the position. Height follows the integral of 0.1·sin(2t),
            // so it swings ±0.05 units over a period of about 3.14 s.
            transform.position += Vector3.up * bobAmount * Time.deltaTime;
        }

        /// <summary>
        /// Wird aufgerufen wenn Collider den Trigger durchdringt.
        /// </summary>
        private void OnTriggerEnter(Collider other)
        {
            // Check für Spieler-Schiff: Collider oder Parent-Objekt (root) mit Tag "Player"
            bool isPlayer = other.CompareTag("Player") || other.transform.root.CompareTag("Player");
            // Child colliders of the ship count too, because the root's tag is also checked.
            if (!isPlayer || _collected)
                return;
            // Set before anyone is notified. A second collider entering in the same frame then
            // returns early.
            _collected = true;

            // TutorialMission ist vorrangig fuer Quest-Items (Tutorial-Story-Missionen)
            if (Tutorial.TutorialMission.Instance != null)
            {
                // Only one receiver is notified. In this branch GameSession.QuestItems is not
                // changed, and itemCount is only logged.
                Tutorial.TutorialMission.Instance.OnItemCollected(gameObject);
                Debug.Log($"[QuestItemPickup] ✅ Quest-Item '{itemId}' x{itemCount} aufgesammelt → TutorialMission benachrichtigt");
            }
            // Fallback: globale GameSession, falls keine TutorialMission aktiv ist
            else if (Core.GameSession.Instance != null)
            {
                BrasaVia.Core.GameSession session = Core.GameSession.Instance;
                
                // The first pickup of an id creates the entry at 0, so the += below has a key to
                // read.
                if (!session.QuestItems.ContainsKey(itemId))
                {
                    session.QuestItems[itemId] = 0;
                }

                session.QuestItems[itemId] += itemCount;

                Debug.Log($"[QuestItemPickup] ✅ Quest-Item '{itemId}' x{itemCount} aufgesammelt → GameSession.QuestItems aktualisiert");
            }
            else
            {
                Debug.LogWarning($"[QuestItemPickup] ❌ Weder TutorialMission noch GameSession verfügbar!");
            }

            // Pickup zerstören
            Destroy(gameObject);
        }

        /// <summary>
        /// Wendet speziellen Glow-Effekt auf das Pickup an.
        /// </summary>
        private void ApplyGlowEffect()
        {
            // Falls das Pickup einen Renderer hat, können wir emission manipulieren
            Renderer renderer = GetComponentInChildren<Renderer>();
            // Only the first Renderer found in the hierarchy is tinted. Accessing
            // renderer.material gives this object its own material instance, so other pickups are
            // not recolored.
            if (renderer != null && renderer.material.HasProperty("_EmissionColor"))
            {
                renderer.material.EnableKeyword("_EMISSION");
                renderer.material.SetColor("_EmissionColor", glowColor);
            }
        }
    }
}
