using UnityEngine;

namespace BrasaVia.Mining
{
    /// <summary>
    /// Void-Kristall Pickup: Seltene Ressource, hoher Preis beim Verkauf.
    /// Fliegt ins Cargo (noch kein Cargo-System → kurze Meldung).
    ///
    /// Setup:
    /// 1. GameObject mit MeshRenderer (lila/violett, kleiner Würfel oder Kristall) + BoxCollider (isTrigger = true)
    /// 2. VoidCrystalPickup.cs anhängen
    /// 3. prefabs/Pickup/VoidCrystalPickup.prefab erstellen
    /// </summary>
    [RequireComponent(typeof(Collider))]
    public class VoidCrystalPickup : MonoBehaviour
    {
        [Header("Void-Kristall")]
        [Tooltip("Void-Kristall-Menge (normalerweise kleine Mengen, hoher Wert)")]
        public float crystalAmount = 10f;

        [Header("VFX / Verhalten")]
        [Tooltip("Wie lange das Pickup in der Welt bleibt (länger wegen Seltenheit)")]
        public float lifetime = 60f;
        [Tooltip("Sanfte Rotation für visuellen Effekt")]
        public float rotationSpeed = 45f;

        [Header("Optional: Visuals")]
        [Tooltip("Spezielle Farbe für Void-Kristalle (Cyan)")]
        public Color glowColor = new Color(0f, 1f, 0.8f);  // cyan

        private void Start()
        {
            GetComponent<Collider>().isTrigger = true;
            // Removed after lifetime seconds unless collected first; the glow is set up once here.
            Destroy(gameObject, lifetime);

            // Optionale Glow-Effekt
            ApplyGlowEffect();
        }

        private void Update()
        {
            transform.Rotate(Vector3.up, rotationSpeed * Time.deltaTime, Space.World);

            // Zusätzlicher Hover-Effekt für Premium-Look
            float hover = Mathf.Sin(Time.time * 2f) * 0.15f;
            // Adds a velocity, not an offset: peak speed is 0.15 units per second, and each half
            // cycle of about 1.57 s moves it 0.15 units, so it bobs within a 0.15-unit band.
            transform.position += Vector3.up * hover * Time.deltaTime;
        }

        private void OnTriggerEnter(Collider other)
        {
            // Destroy takes effect at frame end, so several player colliders entering in one frame
            // each log once.
            if (!other.CompareTag("Player") && !other.transform.root.CompareTag("Player")) return;   // nur der Spieler sammelt auf
            // Kein Cargo-System vorhanden — Debug-Meldung
            Debug.Log($"[VoidCrystalPickup] +{crystalAmount:F0} Void-Kristalle aufgesammelt (Premium-Verkauf - noch kein Cargo-System)");
            Destroy(gameObject);
        }

        /// <summary>
        /// Optional: Füge einen leuchtenden/glühenden Effekt für Void-Kristall hinzu.
        /// </summary>
        private void ApplyGlowEffect()
        {
            // Only the first Renderer on this object or its children gets the glow.
            Renderer mr = GetComponentInChildren<Renderer>();
            // Reading material gives this renderer its own material instance, so other objects
            // sharing the asset are not recolored; shaders without _EmissionColor are left
            // unchanged.
            if (mr != null && mr.material.HasProperty("_EmissionColor"))
            {
                // Without this keyword, shaders that use it keep emission off, and setting the
                // color alone would not glow.
                mr.material.EnableKeyword("_EMISSION");
                mr.material.SetColor("_EmissionColor", glowColor);
            }
        }
    }
}
