using UnityEngine;
using UnityEngine.UI;
using TMPro;
using BrasaVia.Data;

namespace BrasaVia.UI
{
    /// <summary>
    /// Sector Node - Einzelner klickbarer Sektor auf der Map
    /// 
    /// Unity Setup:
    /// 1. Prefab erstellen:
    ///    - SectorNodeContainer (RectTransform + Button!)
    ///      - Background (Image) ← PvP/PvE Farbe
    ///      - ControlRing (Image) ← Fraktions-Farbe
    ///      - StationIcon (Image) ← Nur wenn hasStation
    ///      - EventIcon (Image) ← Nur wenn hasActiveEvent
    ///      - NameLabel (TMP_Text)
    ///      - PlayerCountLabel (TMP_Text, optional)
    /// 
    /// 2. Component-Referenzen zuweisen
    /// </summary>
    public class SectorNode : MonoBehaviour
    {
        [Header("UI Components")]
        [Tooltip("Hintergrund-Kreis (PvP/PvE Farbcodierung)")]
        public Image background;
        
        [Tooltip("Ring um Sektor (Fraktionskontrolle)")]
        public Image controlRing;
        
        [Tooltip("Sektor-Name")]
        public TMP_Text nameLabel;
        
        [Tooltip("Station-Icon (nur sichtbar wenn hasStation = true)")]
        public Image stationIcon;
        
        [Tooltip("Event-Icon (nur sichtbar wenn hasActiveEvent = true)")]
        public Image eventIcon;
        
        [Tooltip("Spieler-Count Badge (optional)")]
        public TMP_Text playerCountLabel;
        
        [Header("Settings")]
        [Tooltip("PvP Sektor Farbe")]
        public Color pvpColor = new Color(1f, 0.3f, 0.3f, 0.5f);
        
        [Tooltip("PvE Sektor Farbe")]
        public Color pveColor = new Color(0.3f, 1f, 0.3f, 0.5f);
        
        [Tooltip("Contested Sektor Farbe")]
        public Color contestedColor = new Color(1f, 1f, 0.3f, 0.5f);
        
        [Tooltip("Deep Void Farbe")]
        public Color deepVoidColor = new Color(0.8f, 0.3f, 1f, 0.5f);
        
        [Tooltip("Default Farbe")]
        public Color defaultColor = new Color(0.5f, 0.5f, 0.5f, 0.5f);
        
        [Tooltip("Terran Fraktion Farbe")]
        public Color terranColor = new Color(0.2f, 0.5f, 1f, 1f);
        
        [Tooltip("Cylon Fraktion Farbe")]
        public Color cylonColor = new Color(1f, 0.2f, 0.2f, 1f);
        
        [Tooltip("Korsaren Fraktion Farbe")]
        public Color corsairColor = new Color(1f, 0.8f, 0.2f, 1f);
        
        [Tooltip("Neutral Farbe")]
        public Color neutralColor = new Color(0.7f, 0.7f, 0.7f, 1f);
        
        // Public Properties
        public SectorData SectorData { get; private set; }
        
        private Button _button;
        private Coroutine _blinkCoroutine; // Tutorial atmender Glanz
        private Vector3 _baseScale = Vector3.one;
        private Color _baseColor;
        
        void Awake()
        {
            // WICHTIG: SectorNode muss Button-Component haben!
            // Im Editor: SectorNodeContainer → Add Component → Button
            _button = GetComponent<Button>();
            // Falls back to a child Button, so the clickable element may sit below the node root.
            if (_button == null) _button = GetComponentInChildren<Button>();

            if (_button != null)
            {
                // The listener is added once here, so repeated Initialize calls do not duplicate
                // clicks.
                _button.onClick.AddListener(OnClick);
                Debug.Log($"[SectorNode] Button gefunden ({_button.gameObject.name}) und OnClick-Listener registriert.");
            }
            else
            {
                Debug.LogWarning("[SectorNode] KEIN Button-Component gefunden! Prefab muss Button-Component haben!");
            }
        }
        
        // ========================================
        // PUBLIC API
        // ========================================
        
        /// <summary>
        /// Initialisiert den Sektor-Node mit SectorData
        /// </summary>
        public void Initialize(SectorData data, float displayScale = 1f, float nodeScale = 1f)
        {
            SectorData = data;

            // Größe der Node selbst — unabhängig von displayScale (das nur Positionierung ist).
            _baseScale = Vector3.one * Mathf.Max(0.1f, nodeScale);
            // nodeScale is clamped to at least 0.1, so 0 or negative values cannot collapse or
            // mirror the node. _baseScale is the scale the blink pulses around.
            transform.localScale = _baseScale;
            
            // Name
            if (nameLabel != null)
                nameLabel.text = data.displayName;
            
            // Background Farbe (PvP/PvE)
            if (background != null)
            {
                // A null or unknown sectorType matches only the discard and gets defaultColor.
                Color bgColor = data.sectorType switch
                {
                    "safe" => pveColor,
                    "contested" => contestedColor,
                    "pvp" => pvpColor,
                    "deep_void" => deepVoidColor,
                    _ => defaultColor
                };
                background.color = bgColor;
                // Kept so stopping the tutorial blink can restore the type color.
                _baseColor = bgColor;
            }
            
            // Control Ring Farbe (Fraktionskontrolle)
            if (controlRing != null)
            {
                // Fraktions-Zugehörigkeit überschreibt Kontrolle
                if (data.homeFactionId.HasValue)
                {
                    // Home-Sektor = volle Fraktionsfarbe
                    Color ringColor = data.homeFactionId.Value switch
                    {
                        1 => terranColor,  // Terrans
                        2 => cylonColor,   // Cylonen
                        3 => corsairColor, // Korsaren
                        _ => neutralColor
                    };
                    // A home faction outranks a controlling faction and forces full opacity over
                    // the inspector alpha.
                    ringColor.a = 1f;  // Vollständig sichtbar
                    controlRing.color = ringColor;
                }
                else if (data.controllingFaction.HasValue)
                {
                    // Kontrollierter Sektor = gedimmte Fraktionsfarbe
                    Color ringColor = data.controllingFaction.Value switch
                    {
                        1 => terranColor,
                        2 => cylonColor,
                        3 => corsairColor,
                        _ => neutralColor
                    };
                    // Controlled sectors are dimmed to alpha 0.7 regardless of the inspector
                    // alpha.
                    ringColor.a = 0.7f;  // Leicht transparent
                    controlRing.color = ringColor;
                }
                else
                {
                    // Neutraler Sektor = grau transparent
                    Color ringColor = neutralColor;
                    // Sectors with no faction show the neutral color at alpha 0.3.
                    ringColor.a = 0.3f;
                    controlRing.color = ringColor;
                }
            }
            
            // Position setzen (falls nicht im Prefab)
            var rect = GetComponent<RectTransform>();
            if (rect != null)
            {
                // Map coordinates are scaled only for placement. For example, mapX 120 and mapY
                // -40 at displayScale 2 give (240, -80) relative to the anchors.
                rect.anchoredPosition = new Vector2(data.mapX, data.mapY) * displayScale;
            }
            
            // Station Icon
            if (stationIcon != null)
            {
                stationIcon.gameObject.SetActive(data.hasStation);
            }
            
            // Event Icon
            if (eventIcon != null)
            {
                eventIcon.gameObject.SetActive(data.hasActiveEvent);
            }
            
            // Player Count
            if (playerCountLabel != null)
            {
                // Zero or negative player counts hide the badge.
                if (data.currentPlayers > 0)
                {
                    playerCountLabel.text = $"{data.currentPlayers}/{data.maxPlayers}";
                    playerCountLabel.gameObject.SetActive(true);
                }
                else
                {
                    playerCountLabel.gameObject.SetActive(false);
                }
            }
        }
        
        /// <summary>
        /// Button Click Handler
        /// </summary>
        private void OnClick()
        {
            Debug.Log($"[SectorNode] OnClick() aufgerufen für Sektor: {SectorData?.displayName ?? "NULL"}");
            
            // Clicks before Initialize, or with no MapController, are only logged.
            if (MapController.Instance != null && SectorData != null)
            {
                MapController.Instance.SelectSector(SectorData);
            }
            else
            {
                Debug.LogWarning($"[SectorNode] Kann SelectSector nicht aufrufen - MapController.Instance={MapController.Instance != null}, SectorData={SectorData != null}");
            }
        }
        
        /// <summary>
        /// Visuelles Feedback - Selected State
        /// </summary>
        public void SetHighlighted(bool highlighted)
        {
            // Only the ring's own scale changes, so the node's base scale and the blink pulse
            // stack on top of it.
            if (controlRing != null)
            {
                // Scale-Effekt auf den Ring
                controlRing.transform.localScale = highlighted 
                    ? Vector3.one * 1.2f 
                    : Vector3.one;
            }
        }

        /// <summary>
        /// Tutorial: atmender glanz-Effekt wenn dieser Sektor das Ziel ist. Unterscheidet
        /// sich deutlich vom normalen Highlight (1.2x Scale), damit der Spieler sieht
        /// "klick mich" statt "bin aktuell ausgewählt".
        /// </summary>
        public void SetTutorialTarget(bool isTarget)
        {
            // Alten Blink stoppen (falls vorhanden) und Scale resetten
            if (_blinkCoroutine != null)
            {
                // Scale and color are restored only when a blink was running;
                // SetTutorialTarget(false) with no blink leaves them untouched.
                StopCoroutine(_blinkCoroutine);
                _blinkCoroutine = null;
                // Scale/Farbe sauber zurueck — basis-Skala und Typ-Farbe wie aus Initialize()
                transform.localScale = _baseScale;
                if (background != null)
                {
                    var c = _baseColor;
                    // The alpha comes from GetBaseAlpha, which returns 0.5 for every type, not
                    // from the inspector color's alpha.
                    c.a = GetBaseAlpha();
                    background.color = c;
                }
            }

            if (isTarget)
            {
                _blinkCoroutine = StartCoroutine(BlinkRoutine());
            }
        }

        /// <summary>
        /// Basis-Alpha für den Sektor-Typ (von Initialize()-Defaults abgeleitet).
        /// Wird beim Stoppen des Blinks zurueckgesetzt.
        /// </summary>
        private float GetBaseAlpha()
        {
            // Before Initialize there is no data, and 0.5 is used.
            if (SectorData == null) return 0.5f;
            return SectorData.sectorType switch
            {
                "safe" => 0.5f,
                "pvp" => 0.5f,
                "contested" => 0.5f,
                "deep_void" => 0.5f,
                _ => 0.5f
            };
        }

        /// <summary>
        /// Tutorial-Blink-Coroutine: Sinus-Puls zwischen dezentem und kräftigem Gelb,
        /// plus sanfter Scale-Puls.
        /// </summary>
        private System.Collections.IEnumerator BlinkRoutine()
        {
            float t = 0f;
            while (true)
            {
                // t grows by 2.5 per second and sin(t·π) repeats every 2 in t, so one pulse takes
                // 0.8 seconds.
                t += Time.deltaTime * 2.5f;           // atmender Takt
                // Maps the sine's -1..1 onto 0..1.
                float pulse = (Mathf.Sin(t * Mathf.PI) + 1f) * 0.5f; // 0..1

                if (background != null)
                {
                    // Gelber Glanz statt Rot
                    background.color = Color.Lerp(
                        new Color(1f, 0.9f, 0.2f, 0.3f),   // ruhig: dezentes Gelb
                        new Color(1f, 1f, 0.5f, 0.9f),     // aktiv: kraeftiges Gelb
                        pulse
                    );
                }

                // Scale-Puls: 1.0 bis 1.15x — auf _baseScale aufgesetzt
                float scaleMul = Mathf.Lerp(1f, 1.15f, pulse);
                // Multiplying onto _baseScale keeps nodeScale, so the peak is 1.15 × nodeScale.
                transform.localScale = _baseScale * scaleMul;

                // One step per frame; the loop ends only through StopCoroutine or when the
                // coroutine's object is disabled or destroyed.
                yield return null;
            }
        }
    }
}
