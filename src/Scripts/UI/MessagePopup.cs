using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrasaVia.UI
{
    /// <summary>
    /// Einfaches Message-Popup für UI-Hinweise (analog zu HTML showMessage()).
    /// Zeigt Titel + Text + OK-Button.
    /// 
    /// USAGE:
    /// 1. MessagePopup-Prefab im UI-Canvas instanziieren
    /// 2. In PlayerMenu Inspector zuweisen
    /// 3. Anstatt Debug.Log() jetzt messagePopup.Show("Titel", "Text") verwenden
    /// </summary>
    public class MessagePopup : MonoBehaviour
    {
        [Header("UI References")]
        [Tooltip("Title Text (optional)")]
        public TextMeshProUGUI txtTitle;

        [Tooltip("Message Text")]
        public TextMeshProUGUI txtInfo;

        [Tooltip("OK-Button")]
        public Button btnGo;

        [Tooltip("Cancel-Button (optional)")]
        public Button btnCancel;

        [Header("Optional Callbacks")]
        [Tooltip("Wird aufgerufen wenn OK geklickt wird (NACH Hide)")]
        public Action OnOkClicked;

        [Tooltip("Wird aufgerufen wenn Cancel geklickt wird (NACH Hide)")]
        public Action OnCancelClicked;

        private bool _initialized;
        /// <summary>
        /// Show sets this so that Start, which runs only after the object is first enabled, does
        /// not hide a popup that Show has just opened. Nothing resets it.
        /// </summary>
        private bool _wasShownBeforeStart;

        private void Start()
        {
            EnsureInitialized();

            // Nur verstecken wenn nicht schon durch Show() aktiviert
            if (!_wasShownBeforeStart)
            {
                Debug.Log($"[MessagePopup] Start() - verstecke Popup");
                Hide();
            }
            else
            {
                Debug.Log($"[MessagePopup] Start() - Popup war bereits via Show() aktiviert, skip Hide()");
            }
        }

        /// <summary>
        /// Guarded so listeners are added exactly once, whichever of Show and Start runs first. A
        /// second AddListener would fire each handler twice per click.
        /// </summary>
        private void EnsureInitialized()
        {
            if (_initialized) return;
            _initialized = true;

            if (btnGo != null)
                btnGo.onClick.AddListener(OnOkPressed);

            if (btnCancel != null)
                btnCancel.onClick.AddListener(OnCancelPressed);
        }

        /// <summary>
        /// Zeigt das Popup mit Titel und Text an.
        /// </summary>
        /// <param name="title">Überschrift</param>
        /// <param name="message">Haupttext</param>
        /// <param name="onOk">Optional: Wird aufgerufen wenn OK geklickt (NACH Hide)</param>
        /// <param name="onCancel">Optional: Wird aufgerufen wenn Cancel geklickt (NACH Hide)</param>
        public void Show(string title, string message, Action onOk = null, Action onCancel = null)
        {
            EnsureInitialized();
            // Must be set before Start runs. Activating the object below schedules Start, which
            // reads this flag.
            _wasShownBeforeStart = true;

            Debug.Log($"[MessagePopup] Show('{title}', '{message}') - gameObject.activeSelf={gameObject.activeSelf}");

            // Texte setzen
            if (txtTitle != null)
                txtTitle.text = title;

            if (txtInfo != null)
                txtInfo.text = message;

            // Callbacks speichern
            OnOkClicked = onOk;
            // Every Show replaces both callbacks. A null onCancel clears a callback left over from
            // an earlier Show.
            OnCancelClicked = onCancel;

            // Cancel-Button nur zeigen wenn Callback vorhanden ist
            if (btnCancel != null)
                btnCancel.gameObject.SetActive(onCancel != null);

            // Popup sichtbar machen
            gameObject.SetActive(true);
            Debug.Log($"[MessagePopup] Nach SetActive(true) - activeSelf={gameObject.activeSelf}");
        }

        /// <summary>
        /// Kurze Variante ohne Titel (nur Message + OK).
        /// </summary>
        public void Show(string message, Action onOk = null, Action onCancel = null)
        {
            // The short form always uses "Hinweis" as the title.
            Show("Hinweis", message, onOk, onCancel);
        }

        /// <summary>
        /// Versteckt das Popup.
        /// </summary>
        public void Hide()
        {
            gameObject.SetActive(false);
        }

        private void OnOkPressed()
        {
            // Hide runs before the callback, so a callback that calls Show for a follow-up message
            // leaves the popup visible.
            Hide(); // ZUERST Hide!
            OnOkClicked?.Invoke(); // DANN Callback
        }

        private void OnCancelPressed()
        {
            Hide(); // ZUERST Hide!
            OnCancelClicked?.Invoke(); // DANN Callback
        }
    }
}
