/*
 * Shows or hides main-bar buttons by docked state and keeps one of its tracked submenu panels open
 * at a time. Awake gathers the assigned submenu panels into a list once. OnEnable then sets button
 * visibility from GameSession and closes every listed panel. The click handlers route through
 * ShowSubmenu, which closes the panel again when the same open panel is clicked twice.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrasaVia.UI
{
    /// <summary>
    /// FullScreenMenu Hauptcontroller
    /// 
    /// Verwaltet:
    /// - Button-Visibility basierend auf GameSession (docked/space)
    /// - Active Submenu
    /// - Panel-Switching bei Button-Click
    /// 
    /// Setup:
    /// 1. GameObject im JumpGate HUD (unter GalaxyMapOverlay/FullscreenPanel)
    /// 2. Assign alle Button-GameObjects und Submenu-Panels im Inspector
    /// </summary>
    public class FullScreenMenuController : MonoBehaviour
    {
        [Header("Main Bar Buttons - Space Only")]
        [SerializeField] private GameObject navigationButton;
        [SerializeField] private GameObject combatButton;
        [SerializeField] private GameObject scannerButton;

        [Header("Main Bar Buttons - Docked Only")]
        [SerializeField] private GameObject stationButton;
        [SerializeField] private GameObject hangarButton;
        [SerializeField] private GameObject tradingButton;

        /// <summary>
        /// No method here toggles these three, so their visibility is left to the scene.
        /// </summary>
        [Header("Main Bar Buttons - Always")]
        [SerializeField] private GameObject shipButton;
        [SerializeField] private GameObject settingsButton;
        [SerializeField] private GameObject logoutButton;

        [Header("Submenu Panels")]
        [SerializeField] private GameObject navigationSubmenu;
        [SerializeField] private GameObject combatSubmenu;
        [SerializeField] private GameObject scannerSubmenu;
        [SerializeField] private GameObject stationSubmenu;
        [SerializeField] private GameObject hangarSubmenu;
        [SerializeField] private GameObject tradingSubmenu;
        [SerializeField] private GameObject shipSubmenu;
        [SerializeField] private GameObject settingsSubmenu;

        [Header("References")]
        [SerializeField] private GameObject fullScreenMenuPanel;

        /// <summary>
        /// Filled once in Awake from the non-null submenu fields. HideAllSubmenus only reaches
        /// panels in this list, so a panel assigned after Awake is not hidden by it.
        /// </summary>
        private readonly List<GameObject> _allSubmenus = new List<GameObject>();
        /// <summary>
        /// The panel ShowSubmenu last opened, or null after HideAllSubmenus. Together with
        /// activeSelf it decides whether a click closes or opens a panel.
        /// </summary>
        private GameObject _currentActiveSubmenu;

        // ============================================================
        // Unity Lifecycle
        // ============================================================

        void Awake()
        {
            // Sammle alle Submenus
            CollectAllSubmenus();
        }

        /// <summary>
        /// Runs on every activation, so the docked state is re-read each time the menu appears and
        /// no submenu stays open from the last time it was shown.
        /// </summary>
        void OnEnable()
        {
            // Update Button-Visibility
            UpdateButtonVisibility();

            // Verstecke alle Submenus bei OnEnable
            HideAllSubmenus();
        }

        // ============================================================
        // Setup & Initialization
        // ============================================================

        private void CollectAllSubmenus()
        {
            // Clearing first keeps a repeated call from adding the same panels twice.
            _allSubmenus.Clear();

            if (navigationSubmenu != null) _allSubmenus.Add(navigationSubmenu);
            if (combatSubmenu != null) _allSubmenus.Add(combatSubmenu);
            if (scannerSubmenu != null) _allSubmenus.Add(scannerSubmenu);
            if (stationSubmenu != null) _allSubmenus.Add(stationSubmenu);
            if (hangarSubmenu != null) _allSubmenus.Add(hangarSubmenu);
            if (tradingSubmenu != null) _allSubmenus.Add(tradingSubmenu);
            if (shipSubmenu != null) _allSubmenus.Add(shipSubmenu);
            if (settingsSubmenu != null) _allSubmenus.Add(settingsSubmenu);
        }

        private void UpdateButtonVisibility()
        {
            // A missing GameSession counts as undocked, so the space-only buttons appear and the
            // docked-only buttons are hidden.
            var isDocked = BrasaVia.Core.GameSession.Instance?.IsDocked ?? false;

            Debug.Log($"[FullScreenMenu] UpdateButtonVisibility - IsDocked: {isDocked}");

            // Space-only Buttons
            SetActive(navigationButton, !isDocked);
            SetActive(combatButton, !isDocked);
            SetActive(scannerButton, !isDocked);

            // Docked-only Buttons
            SetActive(stationButton, isDocked);
            SetActive(hangarButton, isDocked);
            SetActive(tradingButton, isDocked);
        }

        // ============================================================
        // Submenu Management
        // ============================================================

        public void ShowSubmenu(GameObject submenu)
        {
            // The click handlers pass their submenu fields straight through, so an unassigned
            // field arrives here as null.
            if (submenu == null)
            {
                Debug.LogWarning("[FullScreenMenu] ShowSubmenu: submenu ist null!");
                return;
            }

            // Wenn dasselbe Submenu bereits offen ist → zuklappen (Toggle)
            if (_currentActiveSubmenu == submenu && submenu.activeSelf)
            {
                Debug.Log($"[FullScreenMenu] Submenu '{submenu.name}' geschlossen (Toggle)");
                // The activeSelf test matters when the panel was hidden by other code. In that
                // case the same click reopens it instead of taking this closing path.
                HideAllSubmenus();
                return;
            }

            // Andernfalls: Alle anderen schließen, dieses öffnen
            HideAllSubmenus();
            // Hiding first closes the previously open panel when switching. HideAllSubmenus also
            // resets the tracked panel, which is why it is set again right after.
            submenu.SetActive(true);
            _currentActiveSubmenu = submenu;

            Debug.Log($"[FullScreenMenu] Submenu '{submenu.name}' geöffnet");
        }

        public void HideAllSubmenus()
        {
            foreach (var submenu in _allSubmenus)
            {
                // Entries were non-null when collected but may have been destroyed since. Unity's
                // null check skips destroyed objects.
                if (submenu != null)
                {
                    submenu.SetActive(false);
                }
            }

            _currentActiveSubmenu = null;
        }

        // ============================================================
        // Button Handlers (Public for UnityEvent)
        // ============================================================

        public void OnNavigationClicked() => ShowSubmenu(navigationSubmenu);
        public void OnCombatClicked() => ShowSubmenu(combatSubmenu);
        public void OnScannerClicked() => ShowSubmenu(scannerSubmenu);
        public void OnStationClicked() => ShowSubmenu(stationSubmenu);
        public void OnHangarClicked() => ShowSubmenu(hangarSubmenu);
        public void OnTradingClicked() => ShowSubmenu(tradingSubmenu);
        public void OnShipClicked() => ShowSubmenu(shipSubmenu);
        public void OnSettingsClicked() => ShowSubmenu(settingsSubmenu);

        public void OnLogoutClicked()
        {
            Debug.Log("[FullScreenMenu] Logout geklickt");
        }

        /// <summary>
        /// Hides only the assigned panel and leaves the tracked submenu unchanged. If this
        /// controller sits under that panel, its next OnEnable closes the submenus and refreshes
        /// the buttons.
        /// </summary>
        public void CloseMenu()
        {
            Debug.Log("[FullScreenMenu] Menu geschlossen");

            if (fullScreenMenuPanel != null)
            {
                fullScreenMenuPanel.SetActive(false);
            }
        }

        // ============================================================
        // Helpers
        // ============================================================

        private void SetActive(GameObject obj, bool active)
        {
            // Lets unassigned Inspector fields be skipped instead of throwing.
            if (obj != null)
            {
                obj.SetActive(active);
            }
        }
    }
}
