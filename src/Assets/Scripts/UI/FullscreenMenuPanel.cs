/*
 * Runs a fullscreen menu with a tab bar and an optional sidebar for each tab. Tab buttons are
 * created from a prefab once Start runs, and sidebar buttons are destroyed and rebuilt on every
 * tab switch. Open blocks ship steering, shows the panel and switches to a tab. Close hides the
 * panel and the active tab's content, resets both indices to -1 and re-enables steering. Tab
 * buttons call Toggle, so clicking the tab that is already open closes the menu. Because Awake
 * deactivates the object, Update and its Escape check only run while the menu is open.
 */
using System;
using System.Collections.Generic;
using BrasaVia.Core;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace BrasaVia.UI
{
    /// <summary>
    /// Fullscreen-Menü mit Tab-Leiste oben und optionaler Sidebar pro Tab.
    /// Zugriff über FullscreenMenuPanel.Instance
    /// </summary>
    public class FullscreenMenuPanel : MonoBehaviour
    {
        // ── Tab-Leiste ─────────────────────────────────────────────────────

        [Header("Tab-Leiste (oben)")]
        [Tooltip("Parent-Transform fuer die Tab-Buttons (Horizontal Layout Group)")]
        public Transform tabButtonContainer;

        [Tooltip("Prefab fuer einen Tab-Button (Button + TMP Child)")]
        public GameObject tabButtonPrefab;

        // ── Sidebar ────────────────────────────────────────────────────────

        [Header("Sidebar (links)")]
        [Tooltip("Container der linken Sidebar (wird ein-/ausgeblendet wenn leer)")]
        public GameObject sidebarContainer;

        [Tooltip("Parent-Transform fuer Sidebar-Eintraege (Vertical Layout Group)")]
        public Transform sidebarEntryContainer;

        [Tooltip("Prefab fuer einen Sidebar-Eintrag (Button + TMP Child)")]
        public GameObject sidebarEntryPrefab;

        // ── Schließen ──────────────────────────────────────────────────────

        [Header("Content")]
        [Tooltip("Schliessen-Button (X oben rechts)")]
        public Button closeButton;

        /// <summary>
        /// The highlighted colour is not set here; SetButtonColor derives it from these colours.
        /// </summary>
        [Header("Farben Tab-Leiste")]
        public Color activeTabColor    = new Color(0.15f, 0.45f, 0.85f, 1f);
        public Color inactiveTabColor  = new Color(0.12f, 0.12f, 0.18f, 1f);
        public Color activeTabText     = Color.white;
        public Color inactiveTabText   = new Color(0.55f, 0.55f, 0.65f, 1f);

        [Header("Farben Sidebar")]
        public Color activeSidebarColor   = new Color(0.10f, 0.35f, 0.70f, 1f);
        public Color inactiveSidebarColor = new Color(0.08f, 0.08f, 0.12f, 1f);

        // ── Tabs ───────────────────────────────────────────────────────────

        [Header("Tabs")]
        [Tooltip("Reihenfolge entspricht der Tab-Leiste von links nach rechts")]
        public List<FullscreenTab> tabs = new List<FullscreenTab>();

        // ── State ──────────────────────────────────────────────────────────

        public static FullscreenMenuPanel Instance { get; private set; }

        /// <summary>
        /// A value of -1 means nothing is selected. Close and BuildSidebar return these fields to
        /// -1.
        /// </summary>
        private int _activeTab     = -1;
        private int _activeSidebar = -1;

        /// <summary>
        /// These lists run parallel to tabs and to the active tab's sidebarEntries, index for
        /// index. An entry is null where the prefab lacks a Button or a TextMeshProUGUI, so the
        /// indices still line up.
        /// </summary>
        private readonly List<Button>          _tabBtns       = new List<Button>();
        private readonly List<TextMeshProUGUI> _tabLabels     = new List<TextMeshProUGUI>();
        private readonly List<Button>          _sidebarBtns   = new List<Button>();
        private readonly List<TextMeshProUGUI> _sidebarLabels = new List<TextMeshProUGUI>();

        // ── Lifecycle ──────────────────────────────────────────────────────

        private void Awake()
        {
            // The last panel to wake overwrites Instance, and nothing clears it.
            Instance = this;

            if (closeButton == null)
            {
                foreach (var b in GetComponentsInChildren<Button>(true))
                {
                    var n = b.name.ToLowerInvariant();
                    // The name is lowercased first, so "CloseBtn" matches through "close". The
                    // first match in hierarchy order wins, and inactive children are searched as
                    // well.
                    if (n.Contains("close") || n == "x" || n.Contains("schlie"))
                    {
                        closeButton = b;
                        Debug.Log($"[FullscreenMenuPanel] Auto-Discovery closeButton: \"{b.name}\"", this);
                        break;
                    }
                }
            }

            if (closeButton != null)
            {
                closeButton.onClick.AddListener(Close);
                Debug.Log($"[FullscreenMenuPanel] closeButton verdrahtet: '{closeButton.name}'", this);
            }
            else
            {
                Debug.LogError("[FullscreenMenuPanel] closeButton nicht gefunden! " +
                               "Im Inspector das X-Button-Feld zuweisen.", this);
            }

            // Start is delayed until the first activation, so on the first Open, SwitchTab runs
            // before BuildTabBar has created any tab buttons.
            gameObject.SetActive(false);
        }

        /// <summary>
        /// BuildTabBar ends with UpdateTabVisuals, so the tab chosen by the first Open still gets
        /// its active colour once the buttons exist.
        /// </summary>
        private void Start()
        {
            BuildTabBar();
        }

        private void Update()
        {
            // If no keyboard is present, the null-conditional yields null, which is not equal to
            // true, so nothing happens.
            if (Keyboard.current?.escapeKey.wasPressedThisFrame == true)
                Close();
        }

        // ── Public API ─────────────────────────────────────────────────────

        public void Open(int tabIndex = 0)
        {
            // The panel is activated before SwitchTab so the tab content it shows sits under an
            // active parent. If tabIndex is out of range, the panel opens with no tab selected.
            SetShipInput(false);
            gameObject.SetActive(true);
            SwitchTab(tabIndex);
        }

        public void Close()
        {
            gameObject.SetActive(false);
            // The bounds check protects against _activeTab being -1 or the tabs list having shrunk
            // since the tab was opened.
            if (_activeTab >= 0 && _activeTab < tabs.Count)
                tabs[_activeTab].contentRoot?.SetActive(false);
            _activeTab     = -1;
            _activeSidebar = -1;
            SetShipInput(true);
        }

        public void Toggle(int tabIndex = 0)
        {
            // activeSelf is checked as well as the index, because _activeTab could match while the
            // panel is hidden.
            if (gameObject.activeSelf && _activeTab == tabIndex)
                Close();
            else
                Open(tabIndex);
        }

        /// <summary>
        /// This does nothing when there is no current ship or the ship has no MouseSteering
        /// component.
        /// </summary>
        private static void SetShipInput(bool enabled)
        {
            var ship = PlayerSpawner.CurrentPlayerShip;
            if (ship == null) return;
            var steering = ship.GetComponent<MouseSteering>();
            if (steering != null) steering.IsInputBlocked = !enabled;
        }

        // ── Tab-Navigation ─────────────────────────────────────────────────

        private void SwitchTab(int index)
        {
            // An invalid index returns before any state changes, so the current tab stays as it
            // was.
            if (index < 0 || index >= tabs.Count) return;

            // Alten Tab-Content deaktivieren
            if (_activeTab >= 0 && _activeTab < tabs.Count)
                tabs[_activeTab].contentRoot?.SetActive(false);

            // _activeTab must be set before BuildSidebar runs, because SwitchSidebarEntry reads
            // its entries through tabs[_activeTab].
            _activeTab = index;
            UpdateTabVisuals();

            // Neuen Tab-Content aktivieren
            tabs[index].contentRoot?.SetActive(true);

            // Sidebar neu bauen
            BuildSidebar(tabs[index]);
        }

        // ── Sidebar-Navigation ─────────────────────────────────────────────

        private void BuildSidebar(FullscreenTab tab)
        {
            // Alte Sidebar-Buttons entfernen
            foreach (var btn in _sidebarBtns)
                if (btn != null) Destroy(btn.gameObject);
            _sidebarBtns.Clear();
            _sidebarLabels.Clear();
            // The reset keeps SwitchSidebarEntry(0) from treating an old tab's sidebar index as
            // valid for the new tab's list.
            _activeSidebar = -1;

            // Alle Sidebar-Content-Bereiche ausblenden
            if (tab.sidebarEntries != null)
                foreach (var e in tab.sidebarEntries)
                    e.contentRoot?.SetActive(false);

            // The sidebar is shown only when the tab has entries and all three scene references
            // are assigned. Otherwise the container is hidden, with every entry's content already
            // switched off.
            bool hasSidebar = tab.sidebarEntries != null && tab.sidebarEntries.Count > 0
                              && sidebarContainer != null
                              && sidebarEntryPrefab != null
                              && sidebarEntryContainer != null;

            if (sidebarContainer != null)
                sidebarContainer.SetActive(hasSidebar);

            if (!hasSidebar) return;

            for (int i = 0; i < tab.sidebarEntries.Count; i++)
            {
                // The loop variable is copied so that each listener captures its own index rather
                // than the final value of i.
                int captured = i;
                var entry = tab.sidebarEntries[i];

                var go  = Instantiate(sidebarEntryPrefab, sidebarEntryContainer);
                var btn = go.GetComponent<Button>();
                var lbl = go.GetComponentInChildren<TextMeshProUGUI>();
                if (lbl != null) lbl.text = entry.label;

                if (btn != null)
                    btn.onClick.AddListener(() => SwitchSidebarEntry(captured));

                // Null buttons and labels are still added, so list positions keep matching entry
                // indices.
                _sidebarBtns.Add(btn);
                _sidebarLabels.Add(lbl);
            }

            // Ersten Sidebar-Eintrag automatisch aktivieren
            SwitchSidebarEntry(0);
        }

        /// <summary>
        /// The index arrives either from a button click or from BuildSidebar passing 0. In both
        /// cases it belongs to the entries of the tab in _activeTab.
        /// </summary>
        private void SwitchSidebarEntry(int index)
        {
            if (_activeTab < 0 || _activeTab >= tabs.Count) return;
            var entries = tabs[_activeTab].sidebarEntries;
            if (entries == null || index >= entries.Count) return;

            // Alten Sidebar-Content deaktivieren
            if (_activeSidebar >= 0 && _activeSidebar < entries.Count)
                entries[_activeSidebar].contentRoot?.SetActive(false);

            // The index is set before UpdateSidebarVisuals so that the clicked entry gets the
            // active colour.
            _activeSidebar = index;
            entries[index].contentRoot?.SetActive(true);
            UpdateSidebarVisuals();
        }

        // ── Tab-Leiste ─────────────────────────────────────────────────────

        private void BuildTabBar()
        {
            // Without a container or prefab no tab buttons are built, and Open and Escape keep
            // working.
            if (tabButtonContainer == null || tabButtonPrefab == null) return;

            // Alte Buttons entfernen
            foreach (var btn in _tabBtns)
                if (btn != null) Destroy(btn.gameObject);
            _tabBtns.Clear();
            _tabLabels.Clear();

            for (int i = 0; i < tabs.Count; i++)
            {
                int captured = i;
                var go  = Instantiate(tabButtonPrefab, tabButtonContainer);
                var btn = go.GetComponent<Button>();
                var lbl = go.GetComponentInChildren<TextMeshProUGUI>();
                if (lbl != null) lbl.text = tabs[i].label;

                if (btn != null)
                    btn.onClick.AddListener(() => Toggle(captured));

                _tabBtns.Add(btn);
                _tabLabels.Add(lbl);
            }

            UpdateTabVisuals();
        }

        // ── Visuals ────────────────────────────────────────────────────────

        private void UpdateTabVisuals()
        {
            // The loop is bounded by _tabBtns, which is empty until Start has run. Before that,
            // this call changes nothing.
            for (int i = 0; i < _tabBtns.Count; i++)
            {
                bool active = i == _activeTab;
                SetButtonColor(_tabBtns[i], active ? activeTabColor : inactiveTabColor);
                if (i < _tabLabels.Count && _tabLabels[i] != null)
                    _tabLabels[i].color = active ? activeTabText : inactiveTabText;
            }
        }

        private void UpdateSidebarVisuals()
        {
            for (int i = 0; i < _sidebarBtns.Count; i++)
            {
                bool active = i == _activeSidebar;
                SetButtonColor(_sidebarBtns[i], active ? activeSidebarColor : inactiveSidebarColor);
                if (i < _sidebarLabels.Count && _sidebarLabels[i] != null)
                    _sidebarLabels[i].color = active ? activeTabText : inactiveTabText;
            }
        }

        private static void SetButtonColor(Button btn, Color color)
        {
            if (btn == null) return;
            // Button.colors returns a ColorBlock struct, so the copy is changed and then assigned
            // back for the change to take effect.
            var cb = btn.colors;
            cb.normalColor      = color;
            cb.selectedColor    = color;
            // The colour is lerped 15% toward white. For example, activeTabColor (0.15, 0.45,
            // 0.85) becomes (0.2775, 0.5325, 0.8725).
            cb.highlightedColor = Color.Lerp(color, Color.white, 0.15f);
            btn.colors          = cb;
        }
    }

    // ── Datenklassen (kein MonoBehaviour) ──────────────────────────────────

    [Serializable]
    public class FullscreenTab
    {
        /// <summary>
        /// Plain serialized data edited in the inspector. FullscreenMenuPanel only reads these
        /// fields.
        /// </summary>
        [Tooltip("Anzeigename in der Tab-Leiste")]
        public string label = "";

        [Tooltip("Root-GameObject des Tab-Inhalts (liegt im contentContainer der Szene)")]
        public GameObject contentRoot;

        /// <summary>
        /// A null or empty list hides the sidebar container for this tab.
        /// </summary>
        [Tooltip("Optionale Sidebar-Eintraege (leer = keine linke Sidebar bei diesem Tab)")]
        public List<FullscreenSidebarEntry> sidebarEntries = new List<FullscreenSidebarEntry>();
    }

    [Serializable]
    public class FullscreenSidebarEntry
    {
        [Tooltip("Anzeigename in der Sidebar")]
        public string label = "";

        /// <summary>
        /// This is switched off whenever its tab's sidebar is rebuilt, and switched on only while
        /// its entry is selected.
        /// </summary>
        [Tooltip("Content-GameObject das bei Klick aktiviert wird")]
        public GameObject contentRoot;
    }
}
