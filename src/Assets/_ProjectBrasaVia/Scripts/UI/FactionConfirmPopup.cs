/*
 * Asks the player to confirm a permanent faction choice: a caller passes a faction id from 1 to 3
 * and a callback to Show, which fills labels and tints from three static tables indexed by that id
 * and opens the panel. Confirm runs the callback and then Hide, while cancel and close only call
 * Hide, which clears the stored id and callback. A single instance is kept in Instance, and
 * buttons get listeners only if assigned in the Inspector.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using BrasaVia.Core;

namespace BrasaVia.UI
{
    /// <summary>
    /// Bestätigungs-Popup bevor Fraktion gewählt wird.
    /// Zeigt Warnung dass die Wahl permanent ist.
    /// </summary>
    public class FactionConfirmPopup : MonoBehaviour
    {
        [Header("UI References")]
        [Tooltip("Popup-Panel (wird ein-/ausgeblendet)")]
        public GameObject popupPanel;

        [Tooltip("Fraktionsname Label (z.B. 'Terranische Republik')")]
        public TMP_Text factionNameLabel;

        [Tooltip("Bestätigungs-Text (Warnung)")]
        public TMP_Text confirmationText;

        [Tooltip("Fraktionsbeschreibung (kurz)")]
        public TMP_Text descriptionLabel;

        [Tooltip("Bestätigen-Button")]
        public Button confirmButton;

        [Tooltip("Abbrechen-Button")]
        public Button cancelButton;

        [Tooltip("Schließen-Button (X)")]
        public Button closeButton;

        [Header("Visual")]
        [Tooltip("Fraktions-Icon (optional)")]
        public Image factionIcon;

        /// <summary>
        /// Only its color is changed, to the selected faction's color.
        /// </summary>
        [Tooltip("Highlight-Farbe für Fraktion (wird für Icon-Tint verwendet)")]
        public Image highlightImage;

        // State
        private int _selectedFactionId;
        /// <summary>
        /// Held between Show and a button click and cleared by Hide, so it runs at most once per
        /// Show.
        /// </summary>
        private System.Action _onConfirmCallback;

        /// <summary>
        /// Holds the first instance that runs Awake; any later one destroys its GameObject.
        /// </summary>
        public static FactionConfirmPopup Instance { get; private set; }

        // Fraktionsnamen
        private static readonly string[] FactionNames = { "", "Terranische Republik", "Kollektiv der Leere", "Freie Korsaren" };

        // Beschreibungen
        private static readonly string[] FactionDescriptions = {
            "",
            "Meister der Verteidigung und des Handels.\nStartsektor: Alpha Prime",
            "Überlegene Kampftechnologie.\nStartsektor: Void Nexus",
            "Meister der Tarnung und des Überfalls.\nStartsektor: Corsair Haven"
        };

        // UI Farben
        private static readonly Color[] FactionColors = {
            Color.white,
            new Color(0.23f, 0.5f, 0.82f, 1f),
            new Color(0.82f, 0.23f, 0.23f, 1f),
            new Color(0.82f, 0.7f, 0.23f, 1f)
        };

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;

            // Bestätigung oder Abbrechen
            if (confirmButton != null)
                confirmButton.onClick.AddListener(OnConfirm);
            if (cancelButton != null)
                cancelButton.onClick.AddListener(OnCancel);
            if (closeButton != null)
                closeButton.onClick.AddListener(OnCancel);

            // Start: Versteckt
            Hide();
        }

        /// <summary>
        /// Zeigt das Bestätigungs-Popup für eine Fraktionswahl.
        /// </summary>
        /// <param name="factionId">Die zu wählende Fraktion (1, 2, oder 3)</param>
        /// <param name="onConfirm">Callback wenn bestätigt</param>
        public void Show(int factionId, System.Action onConfirm)
        {
            _selectedFactionId = factionId;
            _onConfirmCallback = onConfirm;

            // The name, description and color tables each hold a placeholder at index 0, so ids 1
            // to 3 index them directly; any other id is logged and the panel is not opened.
            if (factionId < 1 || factionId > 3)
            {
                Debug.LogError($"[FactionConfirmPopup] Ungültige FactionId: {factionId}");
                return;
            }

            // UI aktualisieren
            if (factionNameLabel != null)
            {
                factionNameLabel.text = FactionNames[factionId];
            }

            if (confirmationText != null)
            {
                // ToHtmlStringRGB returns six hex digits with no leading '#' and no alpha, hence
                // the '#' in the rich-text tag.
                string colorHex = ColorUtility.ToHtmlStringRGB(FactionColors[factionId]);
                confirmationText.text = $"Möchtest du wirklich <color=#{colorHex}>{FactionNames[factionId]}</color> beitreten?\n\n" +
                                      "<color=yellow>⚠ Diese Entscheidung ist permanent!</color>";
            }

            if (descriptionLabel != null)
            {
                descriptionLabel.text = FactionDescriptions[factionId];
            }

            // Highlight-Farbe
            if (highlightImage != null)
            {
                highlightImage.color = FactionColors[factionId];
            }

            // Fraktions-Icon Tint
            if (factionIcon != null)
            {
                factionIcon.color = FactionColors[factionId];
            }

            // Anzeigen
            if (popupPanel != null)
                popupPanel.SetActive(true);

            Debug.Log($"[FactionConfirmPopup] Zeige Bestätigung für Fraktion {factionId} ({FactionNames[factionId]})");
        }

        /// <summary>
        /// Versteckt das Popup.
        /// </summary>
        public void Hide()
        {
            if (popupPanel != null)
                popupPanel.SetActive(false);

            // After this reset, a confirm click logs faction 0 and invokes nothing.
            _selectedFactionId = 0;
            _onConfirmCallback = null;
        }

        private void OnConfirm()
        {
            Debug.Log($"[FactionConfirmPopup] Fraktion {_selectedFactionId} bestätigt!");
            // The callback runs before Hide because Hide sets _onConfirmCallback to null.
            _onConfirmCallback?.Invoke();
            Hide();
        }

        private void OnCancel()
        {
            Debug.Log("[FactionConfirmPopup] Abgebrochen - Fraktion nicht bestätigt.");
            Hide();
        }
    }
}
