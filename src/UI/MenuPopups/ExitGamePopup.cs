/*
 * A global quit dialog offering quit to desktop, return to the main menu, or cancel. Awake keeps
 * the first instance in Instance and destroys the GameObject of any later duplicate. Start wires
 * the three buttons once through EnsureInitialized and hides the popup unless Show already ran;
 * Show does the same initialisation, so it can be called before Start. The main-menu path resets
 * the zone session, steps the state manager through LoggingOut to WaitingForLogin, then loads the
 * configured scene.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using BrasaVia.Core;

namespace BrasaVia.UI
{
    /// <summary>
    /// Globaler Exit-Popup mit 3 Optionen:
    /// - Return to Desktop: Spiel beenden
    /// - Return to MainMenu: Zurück zum Hauptmenü
    /// - Abbrechen: Popup schließen
    /// </summary>
    public class ExitGamePopup : MonoBehaviour
    {
        [Header("UI References")]
        [Tooltip("Return to Desktop-Button (Spiel beenden)")]
        public Button btnGo;
        [Tooltip("Return to MainMenu-Button")]
        public Button btnMainMenu;
        [Tooltip("Abbrechen-Button")]
        public Button btnCancel;

        [Header("Optional Callbacks")]
        [Tooltip("Wird aufgerufen wenn Return to Desktop geklickt wird (STATT Application.Quit - für custom Quit-Logic)")]
        public System.Action OnConfirmQuit;

        [Header("Settings")]
        [Tooltip("Szenenname des Hauptmenüs (Assets/_Project/Scenes/GamePlay/MainMenu.unity)")]
        public string mainMenuSceneName = "MainMenu";

        /// <summary>
        /// Set by the first instance to wake; later instances destroy themselves and leave it
        /// unchanged.
        /// </summary>
        public static ExitGamePopup Instance { get; private set; }

        private bool _initialized;
        /// <summary>
        /// Set by every Show call; Start reads it to keep an already shown popup visible.
        /// </summary>
        private bool _wasShownBeforeStart;

        private void Awake()
        {
            // Singleton-Pattern: Nur eine Instanz global
            if (Instance != null && Instance != this)
            {
                // The whole GameObject is destroyed, not just this component, so anything else on
                // a duplicate goes with it.
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void Start()
        {
            EnsureInitialized();
            if (!_wasShownBeforeStart)
                Hide();  // Start in inaktiv (außer Show() kam vor Start)
        }

        private void EnsureInitialized()
        {
            if (_initialized) return;
            _initialized = true;

            if (btnGo != null)
                btnGo.onClick.AddListener(OnGoPressed);
            if (btnMainMenu != null)
                btnMainMenu.onClick.AddListener(OnMainMenuPressed);
            if (btnCancel != null)
                btnCancel.onClick.AddListener(OnCancelPressed);
        }

        /// <summary>
        /// Popup aktivieren.
        /// </summary>
        public void Show(System.Action onConfirm = null)
        {
            EnsureInitialized();
            // Each Show replaces the quit action; passing none restores the default
            // Application.Quit path.
            OnConfirmQuit = onConfirm;
            _wasShownBeforeStart = true;
            gameObject.SetActive(true);
        }

        /// <summary>
        /// Popup ausblenden.
        /// </summary>
        public void Hide()
        {
            gameObject.SetActive(false);
        }

        // ================================================================
        // Button Handlers
        // ================================================================

        private void OnGoPressed()
        {
            Hide();
            if (OnConfirmQuit != null)
                OnConfirmQuit.Invoke();
            else
            {
                // Default: Spiel beenden
                Debug.Log("[ExitGamePopup] Spiel wird beendet...");
                // Application.Quit has no effect while running in the editor.
                Application.Quit();
            }
        }

        private void OnMainMenuPressed()
        {
            Hide();
            Debug.Log("[ExitGamePopup] Zurück zum Hauptmenü...");
            
            // Zone-Session zurücksetzen
            var gs = GameSession.Instance;
            // A missing GameSession or state manager is skipped, and the scene is loaded in any
            // case.
            if (gs != null)
                gs.ClearZoneSession();
            
            // Über LoggingOut zu WaitingForLogin wechseln
            var sm = GameStateManager.Instance;
            if (sm != null)
            {
                // The two transitions run in this order, LoggingOut then WaitingForLogin, before
                // the scene load starts.
                sm.TransitionTo(GameStateManager.GameState.LoggingOut, "Return to MainMenu");
                sm.TransitionTo(GameStateManager.GameState.WaitingForLogin, "Return to MainMenu");
            }
            
            // MainMenu per SceneLoader laden
            SceneLoader.Load(mainMenuSceneName);
        }

        private void OnCancelPressed()
        {
            // Cancel only hides the popup; the stored quit action stays until the next Show
            // replaces it.
            Hide();
        }
    }
}
