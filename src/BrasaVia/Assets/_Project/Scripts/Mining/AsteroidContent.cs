/*
 * Holds an asteroid's resource type and amount and gives visual scan feedback. Field components
 * call Initialize right after instantiating, and Asteroid reads resourceType and resourceAmount
 * when it dies. Scan marks the asteroid as scanned and tints all child renderers in a colour
 * chosen by type. After flashDuration seconds, Update restores the colours captured in Awake. The
 * stored amount stays unscaled, and the current "mining_rate" skill multiplier is applied each
 * time it is read.
 */
using UnityEngine;
using BrasaVia.Core;

namespace BrasaVia.Mining {
    public class AsteroidContent : MonoBehaviour {
        [Header("Resource Configuration")]
        [Tooltip("Ressourcentyp des Asteroiden")]
        [SerializeField] private AsteroidResourceType _resourceType = AsteroidResourceType.Tylium;

        [Tooltip("Menge der enthaltenen Ressource")]
        [SerializeField] [Min(0f)] private float _resourceAmount = 50f;

        [Header("Visuals")]
        [Tooltip("Dauer des Farbflash nach dem Scan (Sekunden)")]
        [SerializeField] private float flashDuration = 6f;

        // Properties
        public AsteroidResourceType resourceType => _resourceType;
        /// <summary>
        /// The multiplier is applied on every read, so the result follows later skill changes; a
        /// stored 50 with a multiplier of 1.2 reads as 60.
        /// </summary>
        public float resourceAmount => _resourceAmount * SkillStatService.GetMultiplier("mining_rate");
        /// <summary>
        /// Set by Scan and never cleared in this class.
        /// </summary>
        public bool IsScanned { get; private set; }

        // Renderer für Farb-Feedback
        private Renderer[] _renderers;
        /// <summary>
        /// Indexed in step with _renderers; each slot keeps the colour that renderer's material had
        /// in Awake.
        /// </summary>
        private Color[] _originalColors;
        private float _flashTimer;
        private bool _flashing;

        private void Awake() {
            _renderers = GetComponentsInChildren<Renderer>();
            _originalColors = new Color[_renderers.Length];

            for (int i = 0; i < _renderers.Length; i++) {
                // Renderer.material gives this renderer its own material instance, so tinting one
                // asteroid leaves others that share the prefab material unchanged.
                _originalColors[i] = _renderers[i].material.color;
            }
        }

        private void Update() {
            // Nothing to count down unless a flash is running.
            if (!_flashing) return;

            _flashTimer -= Time.deltaTime;
            // Once the timer runs out, the original colours are restored.
            if (_flashTimer <= 0f) {
                StopFlash();
            }
        }

        // ─────────────────────────────────────────────────────────────────
        // Public API
        // ─────────────────────────────────────────────────────────────────

        /// <summary>
        /// Initialisiert den Asteroiden mit Ressourcentyp und Menge.
        /// Muss nach Instantiate() aufgerufen werden.
        /// </summary>
        public void Initialize(AsteroidResourceType type, float amount) {
            _resourceType = type;
            // Overwrites the prefab's serialized values and stores the amount unscaled; the Min
            // attribute only limits inspector input, so nothing here clamps a negative amount.
            _resourceAmount = amount;
        }

        /// <summary>
        /// Wird bei erfolgreichem Scan aufgerufen.
        /// Löst visuelles Color-Flash aus.
        /// </summary>
        public void Scan() {
            IsScanned = true;
            // Scanning again during a flash resets the timer to the full duration; the originals
            // are not captured again, so StopFlash still restores the Awake colours.
            StartFlash(GetScanColor());
        }

        /// <summary>
        /// Gibt die Scan-Farbe basierend auf Ressourcentyp zurück.
        /// </summary>
        public Color GetScanColor() {
            // Each listed type maps to a fixed colour; any type not listed falls back to gray.
            return _resourceType switch {
                AsteroidResourceType.Empty => Color.red,           // Leer = Rot
                AsteroidResourceType.Tylium => Color.yellow,        // Tylium = Gelb
                AsteroidResourceType.Titanium => new Color(0.6f, 0f, 1f), // Titanium = Lila
                AsteroidResourceType.Tylonite => Color.blue,       // Tylonite = Blau
                AsteroidResourceType.VoidCrystal => new Color(0f, 1f, 0.8f), // Void-Crystal = Türkis
                AsteroidResourceType.QuestItem => new Color(0f, 1f, 0.5f),   // Quest-Item = Grün
                _ => Color.gray
            };
        }

        /// <summary>
        /// Gibt lesbaren Ressourcennamen zurück (für UI).
        /// </summary>
        public string GetResourceName() {
            // Display names for UI; any type not listed gives "Unbekannt".
            return _resourceType switch {
                AsteroidResourceType.Empty => "Leer",
                AsteroidResourceType.Tylium => "Tylium",
                AsteroidResourceType.Titanium => "Titanium",
                AsteroidResourceType.Tylonite => "Tylonite",
                AsteroidResourceType.VoidCrystal => "Void-Kristall",
                AsteroidResourceType.QuestItem => "Quest-Item",
                _ => "Unbekannt"
            };
        }

        // ─────────────────────────────────────────────────────────────────
        // Visual Feedback
        // ─────────────────────────────────────────────────────────────────

        private void StartFlash(Color color) {
            _flashing = true;
            // Restarting sets the full duration, so the flash always lasts flashDuration from the
            // latest scan.
            _flashTimer = flashDuration;

            for (int i = 0; i < _renderers.Length; i++) {
                _renderers[i].material.color = color;
            }
        }

        private void StopFlash() {
            _flashing = false;

            for (int i = 0; i < _renderers.Length; i++) {
                // Restores by index, which relies on _renderers and _originalColors having been
                // filled together in Awake.
                _renderers[i].material.color = _originalColors[i];
            }
        }
    }
}
