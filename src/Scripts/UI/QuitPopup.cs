using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using BrasaVia.Core;

namespace BrasaVia.UI
{
    /// <summary>
    /// Einfacher Abmelde-Popup:
    /// Soll gezeigt werden, wenn der Spieler ausloggen will.
    /// Buttons:
    ///  [Bestätigen]  → Session löschen + Login-Szene laden  (exakt wie altes "Abmelden")
    ///  [Abbrechen]   → Popup einfach schließen
    /// </summary>
    public class QuitPopup : MonoBehaviour
    {
        [Header("UI References")]
        [Tooltip("Popup-Panel (wird ein-/ausgeblendet)")]
        public GameObject popupPanel;

        [Tooltip("Bestätigen-Button (Logout durchführen)")]
        public Button confirmButton;

        [Tooltip("Abbrechen-Button")]
        public Button cancelButton;

        [Tooltip("Schließen-Button (X)")]
        public Button closeButton;

        [Header("Settings")]
        [Tooltip("Name der Login-Szene")]
        public string loginSceneName = "Login";
        /// <summary>
        /// Ensures button listeners are registered only once, even if Show runs before Start.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Prevents Start from hiding a popup that Show has already opened.
        /// </summary>
        private bool _wasShownBeforeStart;

        // =====================================================================
        // INIT
        // =====================================================================

        void Start()
        {
            // Einmaliges Registrieren der Buttons
            EnsureInitialized();

            // Start runs after the first activation. Skipping Hide here stops a popup opened by
            // Show from closing on its first frame.
            if (!_wasShownBeforeStart)
                Hide(); // startet versteckt (außer Show() kam vor Start)
        }

        private void EnsureInitialized()
        {
            if (_initialized) return;
            _initialized = true;

            if (confirmButton != null)
                confirmButton.onClick.AddListener(OnConfirmLogout);

            if (cancelButton != null)
                cancelButton.onClick.AddListener(OnCancel);

            // Cancel and Close share OnCancel. Both only hide the popup.
            if (closeButton != null)
                closeButton.onClick.AddListener(OnCancel);
        }

        // =====================================================================
        // PUBLIC API
        // =====================================================================

        /// <summary>
        /// Popup einblenden (aufgerufen von MainMenu bzw. anderem Canvas).
        /// </summary>
        public void Show()
        {
            // Eigenes GameObject aktivieren, damit das Popup sichtbar werden kann
            _wasShownBeforeStart = true;
            // The own object is activated first, because popupPanel may be a child and stays
            // invisible under an inactive parent.
            gameObject.SetActive(true);
            EnsureInitialized();

            // Das popupPanel aktivieren (oder gameObject falls nicht zugewiesen)
            GameObject target = popupPanel != null ? popupPanel : gameObject;
            if (popupPanel == null)
                Debug.LogWarning("[QuitPopup] popupPanel nicht zugewiesen – verwende gameObject als Panel.", this);
            target.SetActive(true);

            Debug.Log("[QuitPopup] Popup angezeigt.");
        }

        /// <summary>
        /// Popup ausblenden.
        /// </summary>
        public void Hide()
        {
            // With a panel assigned, only the panel is hidden and this object stays active.
            // Without a panel, the object itself is deactivated.
            GameObject target = popupPanel != null ? popupPanel : gameObject;
            target.SetActive(false);
            Debug.Log("[QuitPopup] Popup geschlossen.");
        }

        // =====================================================================
        // BUTTON HANDLERS
        // =====================================================================

        /// <summary>
        /// Bestätigen: Session löschen → Login-Szene laden.
        /// Entspricht exakt dem alten OnLogoutClicked() im MainMenu.
        /// </summary>
        private void OnConfirmLogout()
        {
            Debug.Log("[QuitPopup] Logout bestätigt → lade Login-Szene.");

            GameSession session = GameSession.Instance;
            // With no GameSession there is nothing to clear, but the login scene is still loaded.
            if (session != null)
                session.ClearSession();

            // loginSceneName must match a scene included in the build settings, or Unity does not
            // load it.
            SceneManager.LoadScene(loginSceneName);
        }

        /// <summary>
        /// Abbrechen: Popup einfach schließen.
        /// </summary>
        private void OnCancel()
        {
            Hide();
        }
    }
}
