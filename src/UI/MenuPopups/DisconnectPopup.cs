/*
 * A popup that shows a disconnect message and hands the reconnect click to a caller-supplied
 * action. Show may run before Start, because both go through EnsureInitialized, which wires the
 * button listener only once. Start returns early once initialisation has happened, so a popup
 * already opened by Show is not hidden again.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace BrasaVia.UI
{
    /// <summary>
    /// Reusable Popup für Server-Disconnect.
    /// Zeigt einen Fehlertext und einen Reconnect-Button.
    /// </summary>
    public class DisconnectPopup : MonoBehaviour
    {
        [Header("UI References")]
        [Tooltip("Title Text (optional)")]
        public TextMeshProUGUI txtTitle;
        [Tooltip("Info Text (zeigt Disconnect-Grund)")]
        public TextMeshProUGUI txtInfo;
        [Tooltip("Reconnect-Button")]
        public Button btnReconnect;

        [Header("Optional Callbacks")]
        [Tooltip("Wird aufgerufen wenn Reconnect geklickt wird")]
        public System.Action OnReconnectClicked;

        /// <summary>
        /// Guards the one-time listener registration; it also tells Start whether Show already ran.
        /// </summary>
        private bool _initialized;

        private void Start()
        {
            if (_initialized) return;
            EnsureInitialized();
            Hide();
        }

        private void EnsureInitialized()
        {
            if (_initialized) return;
            _initialized = true;

            if (btnReconnect != null)
                btnReconnect.onClick.AddListener(OnReconnectPressed);
        }

        /// <summary>
        /// Popup aktivieren und Text setzen.
        /// </summary>
        /// <param name="reason">Disconnect-Grund, wird als Info-Text angezeigt</param>
        /// <param name="onReconnect">Callback wenn Reconnect geklickt wird (optional)</param>
        public void Show(string reason, System.Action onReconnect = null)
        {
            EnsureInitialized();

            if (txtTitle != null)
                txtTitle.text = "Verbindung unterbrochen";

            if (txtInfo != null)
                txtInfo.text = reason;

            // Each Show replaces the action, so a Show without one clears any earlier action, and
            // a click then only logs a warning.
            OnReconnectClicked = onReconnect;

            gameObject.SetActive(true);
        }

        /// <summary>
        /// Kurzform ohne Grund-Parameter.
        /// </summary>
        public void Show(System.Action onReconnect = null)
        {
            // Uses the default disconnect message as the reason.
            Show("Die Verbindung zum Server wurde unterbrochen.", onReconnect);
        }

        /// <summary>
        /// Popup ausblenden.
        /// </summary>
        public void Hide()
        {
            gameObject.SetActive(false);
        }

        private void OnReconnectPressed()
        {
            // Hiding happens before the action runs, so the action can show the popup again.
            Hide();
            if (OnReconnectClicked != null)
                OnReconnectClicked.Invoke();
            else
                Debug.LogWarning("[DisconnectPopup] Reconnect geklickt, aber kein Callback registriert!");
        }
    }
}
