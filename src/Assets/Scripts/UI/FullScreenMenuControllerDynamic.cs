using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BrasaVia.UI
{
    /// <summary>
    /// DYNAMIC FullScreenMenu Controller
    /// 
    /// Verwaltet das gesamte FullScreenMenu mit Button + Submenu-System.
    /// 
    /// FEATURES:
    /// - Auto-Discovery aller MenuButtons im MainBar
    /// - Context-Awareness (zeige/verstecke basierend auf Station-Status)
    /// - Dynamic Submenu Population
    /// 
    /// SETUP:
    /// 1. Assign MainBar-Container (enthält alle MenuButtons)
    /// 2. Assign SubMenuManager
    /// 3. Controller entdeckt automatisch alle Buttons und verdrahtet Events
    /// 
    /// FLOW:
    /// 1. Player klickt MenuButton
    /// 2. Controller prüft: Hat Button dynamische Submenu-Items? → Lade via SubMenuManager
    /// 3. Hat Button ein Submenu-Panel? → Nutze es
    /// 4. Zeige Submenu
    /// 5. Spieler klickt SubItem → Event im SubItemUI → Action wird ausgeführt
    /// </summary>
    public class FullScreenMenuControllerDynamic : MonoBehaviour
    {
        [Header("Auto-Discovery")]
        [Tooltip("Parent Container mit allen MainBar-Buttons (mit MenuButton Components)")]
        [SerializeField] private Transform mainBarContainer;

        [Header("Submenu Management")]
        [Tooltip("SubMenuManager für dynamische Submenu-Generierung")]
        [SerializeField] private SubMenuManager subMenuManager;

        [Header("Settings")]
        [Tooltip("Debug-Logs aktivieren")]
        [SerializeField] private bool showDebugLogs = true;

        // Singleton
        public static FullScreenMenuControllerDynamic Instance { get; private set; }

        // === STATE ===

        private GameObject _currentActiveSubmenu;
        /// <summary>
        /// The button whose submenu is open. A second click on it closes the submenu instead of
        /// reopening it.
        /// </summary>
        private MenuButton _currentActiveMenuButton;

        private readonly List<MenuButton> _allMenuButtons = new List<MenuButton>();

        // === PROPERTIES ===

        public bool IsOpen => gameObject.activeSelf;

        // === UNITY LIFECYCLE ===

        void Awake()
        {
            // Singleton
            Instance = this;

            // Entdecke alle MenuButtons
            DiscoverMenuButtons();
        }

        /// <summary>
        /// The order matters: listeners are added again on every enable because OnDisable removes
        /// them, and submenus are hidden so the menu always opens at the main bar.
        /// </summary>
        void OnEnable()
        {
            Instance = this; // Re-register on GO re-activation

            // Verdrahte Events (werden in OnDisable wieder entfernt)
            RegisterButtonEvents();

            // Update Sichtbarkeit beim Öffnen
            UpdateButtonVisibility();

            // Verstecke alle Submenus initial
            HideAllSubmenus();

            // Block ship steering input while the full-screen menu is open
            SetShipInput(false);
        }

        /// <summary>
        /// Ship input is restored however the menu gets deactivated, not only through CloseMenu.
        /// </summary>
        void OnDisable()
        {
            UnregisterButtonEvents();
            SetShipInput(true);
        }

        void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }

        /// <summary>
        /// The block is applied only at enable and disable. A ship spawned while the menu is open
        /// is not blocked, and without MouseSteering nothing happens.
        /// </summary>
        private static void SetShipInput(bool enabled)
        {
            var ship = Core.PlayerSpawner.CurrentPlayerShip;
            if (ship == null) return;
            var steering = ship.GetComponent<MouseSteering>();
            if (steering != null) steering.IsInputBlocked = !enabled;
        }

        // === INITIALIZATION ===

        /// <summary>
        /// Entdeckt alle MenuButton-Components im MainBar-Container
        /// </summary>
        private void DiscoverMenuButtons()
        {
            // Discovery runs once, in Awake. Buttons added to the container later are never found.
            _allMenuButtons.Clear();

            if (mainBarContainer == null)
            {
                Debug.LogError("[FullScreenMenu] mainBarContainer nicht zugewiesen!");
                return;
            }

            // Hole alle MenuButton-Components (auch versteckte)
            var buttons = mainBarContainer.GetComponentsInChildren<MenuButton>(true);
            _allMenuButtons.AddRange(buttons);

            if (showDebugLogs)
            {
                Debug.Log($"[FullScreenMenu] {_allMenuButtons.Count} MenuButtons gefunden:");
                foreach (var btn in _allMenuButtons)
                {
                    Debug.Log($"  - {btn.buttonType} ({btn.requiredContext})");
                }
            }
        }

        /// <summary>
        /// Verdrahtet Button.onClick() Events
        /// </summary>
        private void RegisterButtonEvents()
        {
            foreach (var menuButton in _allMenuButtons)
            {
                // Buttons without a Button reference get no listener here and are skipped on
                // unregister as well.
                if (menuButton.button != null)
                {
                    // Verdrahte Button.onClick() → OnMenuButtonClicked(menuButton)
                    menuButton.button.onClick.AddListener(() => OnMenuButtonClicked(menuButton));
                }
            }
        }

        /// <summary>
        /// Entfernt alle Event-Listener (Cleanup)
        /// </summary>
        private void UnregisterButtonEvents()
        {
            foreach (var menuButton in _allMenuButtons)
            {
                if (menuButton.button != null)
                {
                    // RemoveAllListeners drops every listener added at runtime on this Button, not
                    // only this controller's. Listeners set in the Inspector stay.
                    menuButton.button.onClick.RemoveAllListeners();
                }
            }
        }

        // === EVENT HANDLERS ===

        /// <summary>
        /// Handler: MenuButton wurde geklickt
        /// </summary>
        private void OnMenuButtonClicked(MenuButton menuButton)
        {
            if (showDebugLogs)
            {
                Debug.Log($"[FullScreenMenu] Button geklickt: {menuButton.buttonType}");
            }

            // Special case: Logout Button
            if (menuButton.buttonType == MenuButtonType.Logout)
            {
                // Logout is checked before the toggle, so it never becomes the active button.
                HandleLogout();
                return;
            }

            // Wenn selber Button nochmal → Submenu schließen (Toggle)
            if (_currentActiveMenuButton == menuButton)
            {
                if (showDebugLogs)
                    Debug.Log($"[FullScreenMenu] Gleicher Button erneut geklickt - Submenu schließen");

                // This also resets the active button, so a third click opens the submenu again.
                HideAllSubmenus();
                return;
            }

            // Prüfe: Hat Button überschreibbare Submenu-Items?
            if (menuButton.useDynamicSubmenu && menuButton.subMenuItems.Length > 0)
            {
                // Nutze dynamisches Submenu (überschrieben im Button)
                if (subMenuManager != null)
                {
                    // Must run before the active button is set below, because HideAllSubmenus sets
                    // it back to null.
                    HideAllSubmenus();
                    subMenuManager.SetSubBarVisible(true); // erst einblenden: Sub-Buttons finden ihre Teile in Awake
                    subMenuManager.PopulateSubBar(menuButton.subMenuItems, menuButton);
                    _currentActiveMenuButton = menuButton;
                }
                else
                {
                    // The active button stays unchanged, so the next click is not treated as a
                    // toggle.
                    Debug.LogWarning("[FullScreenMenu] subMenuManager nicht zugewiesen!");
                }
            }
            // Alternative: Nutze GameObject-basiertes Submenu
            else if (menuButton.submenuPanel != null)
            {
                ShowSubmenu(menuButton.submenuPanel);
                // Set after ShowSubmenu for the same reason: hiding resets the active button.
                _currentActiveMenuButton = menuButton;
            }
            else
            {
                if (showDebugLogs)
                    Debug.LogWarning($"[FullScreenMenu] Button '{menuButton.buttonType}' hat kein Submenu!");
            }
        }

        // === BUTTON VISIBILITY ===

        /// <summary>
        /// Aktualisiert Sichtbarkeit aller Buttons basierend auf GameSession
        /// </summary>
        private void UpdateButtonVisibility()
        {
            // With no GameSession the menu behaves as if undocked.
            var isDocked = Core.GameSession.Instance?.IsDocked ?? false;

            if (showDebugLogs)
                Debug.Log($"[FullScreenMenu] UpdateButtonVisibility - IsDocked: {isDocked}");

            foreach (var menuButton in _allMenuButtons)
            {
                var shouldBeVisible = menuButton.ShouldBeVisible(isDocked);
                // Deactivated buttons can come back later, because discovery also collected
                // inactive children.
                menuButton.gameObject.SetActive(shouldBeVisible);

                if (showDebugLogs)
                    Debug.Log($"  - {menuButton.buttonType}: {(shouldBeVisible ? "VISIBLE" : "HIDDEN")}");
            }
        }

        // === SUBMENU MANAGEMENT ===

        /// <summary>
        /// Zeigt ein GameObject-basiertes Submenu an
        /// </summary>
        private void ShowSubmenu(GameObject submenu)
        {
            // Wenn dasselbe Submenu bereits offen ist → zuklappen (Toggle)
            if (_currentActiveSubmenu == submenu && submenu.activeSelf)
            {
                if (showDebugLogs)
                    Debug.Log($"[FullScreenMenu] Submenu '{submenu.name}' geschlossen (Toggle)");

                HideAllSubmenus();
                return;
            }

            // Andernfalls: Alle anderen schließen, dieses öffnen
            HideAllSubmenus();
            submenu.SetActive(true);
            _currentActiveSubmenu = submenu;

            if (showDebugLogs)
                Debug.Log($"[FullScreenMenu] Submenu '{submenu.name}' geöffnet");
        }

        /// <summary>
        /// Versteckt alle Submenus
        /// </summary>
        private void HideAllSubmenus()
        {
            // Verstecke dynamisches SubBar
            if (subMenuManager != null)
            {
                // Cleared before hiding, so the next PopulateSubBar starts from an empty bar.
                subMenuManager.ClearSubBar();
                subMenuManager.SetSubBarVisible(false);
            }

            // Verstecke GameObject-basierte Submenus
            foreach (var submenuPanel in _allMenuButtons.Where(mb => mb.submenuPanel != null).Select(mb => mb.submenuPanel).Distinct())
            {
                // Buttons sharing one panel yield it only once through Distinct. Every panel is
                // turned off, not just the active one.
                submenuPanel.SetActive(false);
            }

            _currentActiveSubmenu = null;
            _currentActiveMenuButton = null;
        }

        // === LOGOUT ===

        private void HandleLogout()
        {
            Debug.Log("[FullScreenMenu] Logout geklickt");
        }

        // === PUBLIC API ===

        /// <summary>
        /// Schließt das Menu
        /// </summary>
        public void CloseMenu()
        {
            if (showDebugLogs)
                Debug.Log("[FullScreenMenu] Menu geschlossen");

            // Deactivating runs OnDisable, which unhooks the buttons and unblocks the ship.
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Öffnet das Menu mit spezifischem Submenu (Deep Linking)
        /// z.B.: FullScreenMenuControllerDynamic.Instance.OpenWithSubmenu(MenuButtonType.Navigation)
        /// </summary>
        public void OpenWithSubmenu(MenuButtonType buttonType)
        {
            // If the menu was inactive, OnEnable runs here and hides all submenus first. If it was
            // already open with this panel showing, ShowSubmenu closes it instead.
            gameObject.SetActive(true);

            var targetButton = _allMenuButtons.FirstOrDefault(mb => mb.buttonType == buttonType);
            // The first button of that type is used. Only panel-based submenus open this way;
            // otherwise the menu opens with no submenu and no active button.
            if (targetButton?.submenuPanel != null)
            {
                ShowSubmenu(targetButton.submenuPanel);
            }
        }

        /// <summary>
        /// Aktualisiert Sichtbarkeit (nach Context-Change)
        /// </summary>
        public void RefreshButtonVisibility()
        {
            UpdateButtonVisibility();
        }
    }
}
