/*
 * Runs a full-screen menu with a row of main tabs and, per tab, an optional row of sub-tabs. Each
 * sub-tab either shows its own content panel or scrolls a ScrollRect to an anchor. Open activates
 * the root and switches to a main tab, which rebuilds the sub-tab list and selects sub-tab 0.
 * Every tab switch refreshes the Back button and re-finds the active ISettingsPanel, whose dirty
 * state shows or hides the Apply/Restore footer. Button listeners are added in OnEnable and
 * removed in OnDisable. Esc or gamepad East steps back through sub-tab, main tab and close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.Events;
using BrasaVia.Input;

namespace BrasaVia.UI
{
    /// <summary>
    /// Zentralisiertes Menü-Skelett für das FS_Menu Prefab mit dualem Tab-System.
    ///
    /// Struktur:
    ///   FS_Menu (root)
    ///     ├─ TopBar         (Haupt-Buttons)
    ///     ├─ SubBar         (Unter-Buttons — nur bei Sections sichtbar)
    ///     ├─ ContentArea    (Body/Content)
    ///     └─ FooterContainer (Back, Exit, ApplyContainer)
    ///
    /// Zwei Content-Modi:
    ///   (A) ScrollView-basiert:
    ///       - ScrollView (ScrollRect) mit SectionHeader_* Ankern
    ///       - Klick auf SubTab springt zum Section-Header via ScrollRect
    ///       - Sections werden automatisch aus SectionHeader_* Kindern entdeckt
    ///
    ///   (B) Panel-basiert:
    ///       - SubTab schaltet einzelne Content-Panels um
    ///       - Kein ScrollView erforderlich
    /// </summary>
    public class FSMenuController : MonoBehaviour
    {
        // ===== Tab Configuration =====

        [Header("Tab Configuration")]
        [Tooltip("Liste der Haupt-Tabs (TopBar)")]
        public List<MenuTab> mainTabs = new List<MenuTab>();

        // ===== Internal State =====
        private int _activeMainTab = -1;
        /// <summary>
        /// Both indices are -1 while no tab is selected; Close resets them, and OnBackPressed and
        /// UpdateFooterButtons compare them with 0 to decide the navigation depth.
        /// </summary>
        private int _activeSubTab = -1;

        // Button/Label references from TopBar/SubBar
        private readonly List<Button> _mainTabButtons = new List<Button>();
        /// <summary>
        /// Parallel to the button lists: entry i is the first TextMeshProUGUI under button i, or
        /// null, so indices stay aligned with the buttons.
        /// </summary>
        private readonly List<TMPro.TextMeshProUGUI> _mainTabLabels = new List<TMPro.TextMeshProUGUI>();
        private readonly List<Button> _subTabButtons = new List<Button>();
        private readonly List<TMPro.TextMeshProUGUI> _subTabLabels = new List<TMPro.TextMeshProUGUI>();

        // ===== Main Containers =====
        [Header("Main Containers")]
        [Tooltip("Root-GameObject des FS_Menu")]
        public GameObject fsMenuRoot;
        
        [Tooltip("TopBar Container (Haupt-Tabs)")]
        public Transform topBarContainer;
        
        [Tooltip("SubBar Container (Unter-Tabs)")]
        public Transform subBarContainer;
        
        [Tooltip("ContentArea Container (Content-Panels)")]
        public Transform contentAreaContainer;
        
        [Tooltip("FooterContainer (Back/Exit/Apply Buttons)")]
        public Transform footerContainer;
        
        [Header("Footer Buttons")]
        [Tooltip("Back-Button (optional, wird per SubBar-Stack gesteuert)")]
        public Button backButton;
        
        [Tooltip("Exit/Close-Button")]
        public Button exitButton;
        
        [Tooltip("Apply-Button (speichert aktives Settings-Panel)")]
        public Button applyButton;
        
        [Tooltip("Restore-Defaults-Button (setzt aktives Settings-Panel zurück)")]
        public Button restoreButton;

        [Tooltip("Container mit Apply + Restore (ContextFooterContainer) - wird nur bei Änderungen angezeigt")]
        public GameObject contextFooterContainer;

        [Tooltip("Smooth Scrolling aktivieren?")]
        public bool smoothScrolling = true;

        // ===== Scroll-Werte =====
        private RectTransform _scrollContentRect;
        /// <summary>
        /// The ScrollRect chosen by the last SwitchSubTab: the tab's own scrollView, else
        /// scrollViewForSections; null means panel mode.
        /// </summary>
        private ScrollRect _activeScrollRect;
        /// <summary>
        /// Only y is the new target; x is copied from the current position so horizontal scroll is
        /// left unchanged.
        /// </summary>
        private Vector2 _targetScrollPosition;
        /// <summary>
        /// Set by ScrollToSection and cleared by SmoothScroll once the target is reached; Update
        /// animates only while this and smoothScrolling are both true.
        /// </summary>
        private bool _isScrolling;
        
        /// <summary>
        /// Multiplies Time.deltaTime to form the Lerp factor in SmoothScroll, so higher values
        /// close the gap faster per frame.
        /// </summary>
        [Tooltip("Scroll-Geschwindigkeit für Section-Navigation")]
        [Range(1, 20)]
        public float scrollSpeed = 10f;
        
        [Header("ScrollView Support (Fallback)")]
        [Tooltip("Globaler Fallback-ScrollView (wird genutzt wenn ein Tab kein eigenes scrollView hat)")]
        public ScrollRect scrollViewForSections;

        // ===== Controller Prompts =====
        
        [Header("Controller Prompts (Optional)")]
        [Tooltip("Text für Controller-Prompts (z.B. 'Drücke [B] zum Schließen')")]
        public TMPro.TextMeshProUGUI controllerPromptText;

        // ===== Events =====

        /// <summary>
        /// Wird ausgelöst wenn das Menü geöffnet wird.
        /// </summary>
        public System.Action OnMenuOpened;
        
        /// <summary>
        /// Wird ausgelöst wenn das Menü geschlossen wird.
        /// </summary>
        public System.Action OnMenuClosed;

        // ===== Private Fields =====
        private ISettingsPanel _activeSettingsPanel;

        // ===== MonoBehaviour Lifecycle =====

        private void Awake()
        {
            // Unassigned references fall back to this GameObject and to children found by exact
            // name; Transform.Find returns null when a name is absent, and later code checks each
            // reference before use. restoreButton and contextFooterContainer have no such
            // fallback.
            if (fsMenuRoot == null)
            {
                fsMenuRoot = gameObject;
            }

            if (topBarContainer == null)
            {
                topBarContainer = fsMenuRoot.transform.Find("TopBar");
            }

            if (subBarContainer == null)
            {
                subBarContainer = fsMenuRoot.transform.Find("SubBar");
            }

            if (contentAreaContainer == null)
            {
                contentAreaContainer = fsMenuRoot.transform.Find("ContentArea");
            }

            if (footerContainer == null)
            {
                footerContainer = fsMenuRoot.transform.Find("FooterContainer");
            }

            // Footer buttons are looked up as the first Button under BackContainer, ExitContainer
            // and ApplyContainer, and only when the inspector left them empty.
            if (footerContainer != null)
            {
                if (backButton == null)
                {
                    var backContainer = footerContainer.Find("BackContainer");
                    if (backContainer != null)
                    {
                        backButton = backContainer.GetComponentInChildren<Button>();
                    }
                }

                if (exitButton == null)
                {
                    var exitContainer = footerContainer.Find("ExitContainer");
                    if (exitContainer != null)
                    {
                        exitButton = exitContainer.GetComponentInChildren<Button>();
                    }
                }

                if (applyButton == null)
                {
                    var applyContainer = footerContainer.Find("ApplyContainer");
                    if (applyContainer != null)
                    {
                        applyButton = applyContainer.GetComponentInChildren<Button>();
                    }
                }
            }

            // Initialize ScrollView
            InitializeScrollView();
        }

        /// <summary>
        /// Runs after Awake has resolved the containers, so RegisterButtons can scan TopBar and
        /// SubBar; the device listener is added only if the detector exists at this moment.
        /// </summary>
        private void OnEnable()
        {
            RegisterButtons();
            RegisterFooterButtons();
            UpdateControllerPrompts();
            
            // Subscribe zu Input Device Changes
            if (InputDeviceDetector.Instance != null)
            {
                InputDeviceDetector.Instance.onDeviceChanged.AddListener(OnInputDeviceChanged);
            }
        }

        /// <summary>
        /// Mirrors OnEnable so listeners are not added twice when the object is re-enabled.
        /// </summary>
        private void OnDisable()
        {
            UnregisterButtons();
            UnregisterFooterButtons();
            
            // Unsubscribe von Input Device Changes
            if (InputDeviceDetector.Instance != null)
            {
                InputDeviceDetector.Instance.onDeviceChanged.RemoveListener(OnInputDeviceChanged);
            }
        }

        private void Update()
        {
            // Tastatur/Gamepad Back — Esc oder Gamepad B (East)
            bool escPressed = Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame;
            bool gamepadBPressed = Gamepad.current != null && Gamepad.current.buttonEast.wasPressedThisFrame;

            // Back input is ignored while the menu root is inactive.
            if ((escPressed || gamepadBPressed) && fsMenuRoot != null && fsMenuRoot.activeSelf)
            {
                OnBackPressed();
            }

            // ScrollView Smooth Animation
            if (_isScrolling && smoothScrolling)
            {
                SmoothScroll();
            }
        }

        // ===== Public API =====

        /// <summary>
        /// Öffnet das FS_Menu auf dem angegebenen Haupt-Tab.
        /// </summary>
        /// <param name="mainTabIndex">Index des Haupt-Tabs (0 = erster Tab).</param>
        public void Open(int mainTabIndex = 0)
        {
            if (fsMenuRoot != null)
            {
                fsMenuRoot.SetActive(true);
            }

            // An out-of-range index is ignored by SwitchMainTab, so the root is still activated
            // but the previous tab state stays.
            SwitchMainTab(mainTabIndex);
            UpdateFooterButtons();

            // Subscribe to ISettingsPanel if active panel implements it
            SubscribeSettingsPanel(GetActiveSettingsPanel());

            OnMenuOpened?.Invoke();
        }

        /// <summary>
        /// Schließt das FS_Menu.
        /// </summary>
        public void Close()
        {
            // When fsMenuRoot is this GameObject, the Awake default, deactivating it triggers
            // OnDisable, which removes button and settings-panel subscriptions.
            if (fsMenuRoot != null)
            {
                fsMenuRoot.SetActive(false);
            }

            _activeMainTab = -1;
            _activeSubTab = -1;

            OnMenuClosed?.Invoke();
        }

        /// <summary>
        /// Toggle zwischen offen und geschlossen.
        /// </summary>
        public void Toggle(int mainTabIndex = 0)
        {
            // Closes only when the menu is open on the same tab; any other case opens it or
            // switches to the requested tab.
            if (fsMenuRoot != null && fsMenuRoot.activeSelf && _activeMainTab == mainTabIndex)
            {
                Close();
            }
            else
            {
                Open(mainTabIndex);
            }
        }

        // ===== Tab Switching =====

        private void SwitchMainTab(int index)
        {
            // Out-of-range indices, including the -1 of a closed menu, leave the current tab
            // untouched.
            if (index < 0 || index >= mainTabs.Count)
            {
                return;
            }

            // Alten Content ausblenden
            for (int i = 0; i < mainTabs.Count; i++)
            {
                var oldTab = mainTabs[i];
                if (i != index && oldTab.contentRoot != null)
                {
                    oldTab.contentRoot.SetActive(false);
                }
            }

            // Set before BuildSubBar because SwitchSubTab and GetActiveSettingsPanel read
            // _activeMainTab.
            _activeMainTab = index;
            var tab = mainTabs[index];

            // Neuen Content einblenden
            if (tab.contentRoot != null)
            {
                tab.contentRoot.SetActive(true);
            }

            // SubBar aufbauen basierend auf dem Tab
            BuildSubBar(tab);

            UpdateMainTabVisuals();
            UpdateFooterButtons();
        }

        /// <summary>
        /// Baut die SubBar auf.
        /// Wird bei sectionContainer automatisch aus Kindern entdeckt.
        /// Bei manuell konfigurierten SubTabs: nutzt die SubTabs direkt.
        /// </summary>
        private void BuildSubBar(MenuTab mainTab)
        {
            // Computed before discovery; the SubBar below is shown only when the tab actually has
            // at least one sub-tab after discovery.
            bool hasSections = mainTab.sectionContainer != null || mainTab.subTabs.Count > 0;

            // Auto-Discovery: SectionHeaders aus sectionContainer finden
            if (mainTab.sectionContainer != null)
            {
                AutoDiscoverSections(mainTab);
            }

            // SubBar anzeigen/ausblenden
            if (subBarContainer != null)
            {
                subBarContainer.gameObject.SetActive(hasSections && mainTab.subTabs.Count > 0);
            }

            // A tab without sub-tabs keeps _activeSubTab at -1, which also keeps the Back button
            // hidden unless the main tab index is above 0.
            if (mainTab.subTabs.Count == 0)
            {
                // Tab ohne Sections
                _activeSubTab = -1;
                return;
            }

            // Ersten Sub-Tab aktivieren
            SwitchSubTab(0);
        }

        /// <summary>
        /// Automatische Section-Entdeckung: Findet alle GameObjects im sectionContainer,
        /// deren Name mit "SectionHeader_" beginnt, und erstellt daraus automatisch SubTabs.
        /// </summary>
        private void AutoDiscoverSections(MenuTab mainTab)
        {
            // Clearing means any sub-tabs configured in the inspector are replaced whenever
            // sectionContainer is set, and the list is rebuilt on every switch to this tab.
            mainTab.subTabs.Clear();

            // Only direct children are scanned, in hierarchy order; that order becomes the sub-tab
            // index used by the SubBar buttons.
            foreach (Transform child in mainTab.sectionContainer)
            {
                // Case-insensitive prefix match, so "sectionheader_Audio" also counts.
                if (!child.name.StartsWith("SectionHeader_", StringComparison.OrdinalIgnoreCase))
                    continue;

                mainTab.subTabs.Add(new MenuSubTab
                {
                    sectionAnchor = child.gameObject
                });
            }
        }

        private void SwitchSubTab(int index)
        {
            // Guards against a sub-tab button click while no main tab is active.
            if (_activeMainTab < 0 || _activeMainTab >= mainTabs.Count)
            {
                return;
            }

            var mainTab = mainTabs[_activeMainTab];
            // The index comes from the clicked SubBar button's position, so buttons beyond the
            // tab's sub-tab count do nothing.
            if (index < 0 || index >= mainTab.subTabs.Count)
            {
                return;
            }

            // Altes Panel ausblenden (nur für manuelle SubTabs im Panel-Modus)
            // Im ScrollView-Modus machen wir kein Ausblenden — alle Sections bleiben sichtbar
            for (int i = 0; scrollViewForSections == null && i < mainTab.subTabs.Count; i++)
            {
                // This hiding loop runs only while no global scrollViewForSections is assigned; a
                // per-tab scrollView alone does not stop it.
                var oldSubTab = mainTab.subTabs[i];
                if (i != index && oldSubTab.contentRoot != null)
                {
                    oldSubTab.contentRoot.SetActive(false);
                }
            }

            // Recorded before the mode branch so the footer update below sees the new index even
            // when scrolling is skipped.
            _activeSubTab = index;
            var subTab = mainTab.subTabs[index];

            // Neues Panel einblenden oder zu Section scrollen
            _activeScrollRect = mainTab.scrollView != null ? mainTab.scrollView : scrollViewForSections;

            // Mode is chosen per call: the tab's scrollView first, then the global fallback. Panel
            // mode activates contentRoot; scroll mode ignores contentRoot and only scrolls when an
            // anchor is set.
            if (_activeScrollRect == null)
            {
                // Kein ScrollView: Panel-Modus
                if (subTab.contentRoot != null)
                {
                    subTab.contentRoot.SetActive(true);
                }
            }
            else if (subTab.sectionAnchor != null)
            {
                // ScrollView-Modus: zu Section-Anker scrollen
                ScrollToSection(subTab.sectionAnchor);
            }

            UpdateSubTabVisuals();
            UpdateFooterButtons();
        }

        // ===== Button Registration =====

        private void RegisterButtons()
        {
            // Clearing first keeps the indices computed below starting at 0 on each re-enable.
            _mainTabButtons.Clear();
            _mainTabLabels.Clear();
            _subTabButtons.Clear();
            _subTabLabels.Clear();

            // Haupt-Tabs aus TopBar registrieren
            if (topBarContainer != null)
            {
                // Includes inactive buttons, so the i-th button under TopBar maps to mainTabs[i]
                // even while hidden; buttons past mainTabs.Count are rejected by SwitchMainTab's
                // range check.
                foreach (var btn in topBarContainer.GetComponentsInChildren<Button>(true))
                {
                    _mainTabButtons.Add(btn);
                    var label = btn.GetComponentInChildren<TMPro.TextMeshProUGUI>();
                    _mainTabLabels.Add(label);

                    // A fresh local per iteration, so each lambda captures its own index instead
                    // of the final count.
                    int capturedIndex = _mainTabButtons.Count - 1;
                    btn.onClick.AddListener(() => SwitchMainTab(capturedIndex));
                }
            }

            // Sub-Tabs aus SubBar registrieren
            if (subBarContainer != null)
            {
                // Sub-tab buttons are bound once by position, not per main tab; button i selects
                // sub-tab i of whichever main tab is active when clicked.
                foreach (var btn in subBarContainer.GetComponentsInChildren<Button>(true))
                {
                    _subTabButtons.Add(btn);
                    var label = btn.GetComponentInChildren<TMPro.TextMeshProUGUI>();
                    _subTabLabels.Add(label);

                    int capturedIndex = _subTabButtons.Count - 1;
                    btn.onClick.AddListener(() => SwitchSubTab(capturedIndex));
                }
            }

            UpdateMainTabVisuals();
            UpdateSubTabVisuals();
        }

        private void UnregisterButtons()
        {
            // RemoveAllListeners drops every runtime listener on these buttons, not only the ones
            // added in RegisterButtons; inspector-set persistent listeners are not affected.
            foreach (var btn in _mainTabButtons)
            {
                if (btn != null)
                {
                    btn.onClick.RemoveAllListeners();
                }
            }
            foreach (var btn in _subTabButtons)
            {
                if (btn != null)
                {
                    btn.onClick.RemoveAllListeners();
                }
            }

            _mainTabButtons.Clear();
            _mainTabLabels.Clear();
            _subTabButtons.Clear();
            _subTabLabels.Clear();
        }

        private void RegisterFooterButtons()
        {
            // The context footer starts hidden and is then re-evaluated from the current settings
            // panel, so it appears only if that panel already reports unsaved changes.
            if (backButton != null)
            {
                backButton.onClick.AddListener(OnBackPressed);
            }

            if (exitButton != null)
            {
                exitButton.onClick.AddListener(Close);
            }

            if (applyButton != null)
            {
                applyButton.onClick.AddListener(OnApplyPressed);
            }

            if (restoreButton != null)
            {
                restoreButton.onClick.AddListener(OnRestorePressed);
            }

            // Start with footer hidden
            SetContextFooterVisible(false);

            // Subscribe to settings panel if present
            SubscribeSettingsPanel(GetActiveSettingsPanel());
        }

        private void UnregisterFooterButtons()
        {
            if (backButton != null)
            {
                // As with the tab buttons, every runtime listener on these footer buttons is
                // removed.
                backButton.onClick.RemoveAllListeners();
            }

            if (exitButton != null)
            {
                exitButton.onClick.RemoveAllListeners();
            }

            if (applyButton != null)
            {
                applyButton.onClick.RemoveAllListeners();
            }

            if (restoreButton != null)
            {
                restoreButton.onClick.RemoveAllListeners();
            }

            // Unsubscribe from settings panel
            UnsubscribeSettingsPanel();
        }

        // ===== Footer Button Handlers =====

        private void OnBackPressed()
        {
            // Falls SubTab aktiv ist: zurück zu Sub-Tab 0
            if (_activeSubTab > 0)
            {
                // Steps back one level per press. Example: main tab 2 with sub-tab 3 goes to
                // sub-tab 0, then main tab 0, then closes.
                SwitchSubTab(0);
            }
            // Falls MainTab nicht erster ist: zurück zu MainTab 0
            else if (_activeMainTab > 0)
            {
                // SwitchMainTab(0) also rebuilds the SubBar and selects its first sub-tab, so one
                // press resets both levels.
                SwitchMainTab(0);
            }
            // Sonst: schließe Menü
            else
            {
                // Reached on the root tab, or when no tab is active (both indices -1).
                Close();
            }
        }

        private void OnApplyPressed()
        {
            // Apply and Restore look the panel up again at click time instead of using
            // _activeSettingsPanel, so they act on whatever panel the search finds now.
            var panel = GetActiveSettingsPanel();
            if (panel != null)
            {
                panel.Apply();
            }
        }

        private void OnRestorePressed()
        {
            var panel = GetActiveSettingsPanel();
            if (panel != null)
            {
                panel.RestoreDefaults();
            }
        }

        // ===== Settings Panel helpers =====

        private ISettingsPanel GetActiveSettingsPanel()
        {
            // 1) Check active main tab's content root first
            if (_activeMainTab >= 0 && _activeMainTab < mainTabs.Count)
            {
                // Search order: an active panel under the current tab's contentRoot, then an
                // active panel anywhere under ContentArea, then an inactive one there; the first
                // match in hierarchy order wins, null if none.
                var mainTabGO = mainTabs[_activeMainTab].contentRoot;
                if (mainTabGO != null)
                {
                    var p = mainTabGO.GetComponentInChildren<ISettingsPanel>(false);
                    if (p != null) return p;
                }
            }

            // 2) Check generic content area
            if (contentAreaContainer != null)
            {
                var direct = contentAreaContainer.GetComponentInChildren<ISettingsPanel>(false);
                if (direct != null) return direct;

                // The second pass with includeInactive true finds a panel even when its GameObject
                // is hidden, such as in an inactive tab.
                direct = contentAreaContainer.GetComponentInChildren<ISettingsPanel>(true);
                if (direct != null) return direct;
            }

            return null;
        }

        private void SubscribeSettingsPanel(ISettingsPanel panel)
        {
            // Unsubscribing first keeps exactly one handler attached, since this runs on every tab
            // and sub-tab switch and often with the same panel.
            UnsubscribeSettingsPanel();

            _activeSettingsPanel = panel;

            if (_activeSettingsPanel != null)
            {
                _activeSettingsPanel.OnDirtyChanged += SetContextFooterVisible;
                // The footer is synced immediately because OnDirtyChanged only reports later
                // changes.
                SetContextFooterVisible(_activeSettingsPanel.HasUnsavedChanges);
            }
            else
            {
                SetContextFooterVisible(false);
            }
        }

        private void UnsubscribeSettingsPanel()
        {
            if (_activeSettingsPanel != null)
            {
                // The same method group is removed that was added, so the panel stops toggling the
                // footer after a switch.
                _activeSettingsPanel.OnDirtyChanged -= SetContextFooterVisible;
                _activeSettingsPanel = null;
            }
        }

        private void SetContextFooterVisible(bool visible)
        {
            // Without a configured container, dirty-state changes have no visible effect.
            if (contextFooterContainer != null)
                contextFooterContainer.SetActive(visible);
        }

        /// <summary>
        /// Aktualisiert die Footer-Button-Sichtbarkeit basierend auf aktivem Tab/SubTab.
        /// </summary>
        private void UpdateFooterButtons()
        {
            // Back: sichtbar wenn SubTab > 0 oder MainTab > 0
            if (backButton != null)
            {
                // Back is hidden at the root tab and first sub-tab, where OnBackPressed would
                // close the menu instead of stepping back.
                bool showBack = _activeMainTab > 0 || _activeSubTab > 0;
                backButton.gameObject.SetActive(showBack);
            }

            // Re-subscribe in case active panel changed
            SubscribeSettingsPanel(GetActiveSettingsPanel());
        }

        // ===== Visual Updates =====

        private void UpdateMainTabVisuals()
        {
        }

        private void UpdateSubTabVisuals()
        {
        }
        
        // ===== Controller Prompts =====
        
        /// <summary>
        /// InputSystem Device Change Handler - aktualisiert Prompts bei Geräte-Wechsel.
        /// </summary>
        private void OnInputDeviceChanged(InputDeviceDetector.InputDevice device)
        {
            UpdateControllerPrompts();
        }
        
        /// <summary>
        /// Aktualisiert Controller Prompts basierend auf aktuellem Input Device.
        /// </summary>
        private void UpdateControllerPrompts()
        {
            // Without a prompt label there is nothing to update, even on device changes.
            if (controllerPromptText == null)
                return;
            
            var detector = InputDeviceDetector.Instance;
            // A missing detector is treated like mouse and keyboard, so the Esc prompt is the
            // default.
            if (detector == null || detector.CurrentDevice == InputDeviceDetector.InputDevice.MouseKeyboard)
            {
                controllerPromptText.text = "ESC = Zurück";
            }
            else
            {
                // Any gamepad name other than exactly "PlayStation" uses the "B" label.
                string buttonLabel = detector.GetGamepadName() == "PlayStation" ? "○" : "B";
                controllerPromptText.text = $"[{buttonLabel}] Zurück";
            }
        }
        
        // ===== ScrollView Implementation =====
        
        private void InitializeScrollView()
        {
            // Only logs; no ScrollRect state is prepared here.
            if (scrollViewForSections != null)
            {
                DebugLog("ScrollView-basiertes Scrolling initialisiert");
            }
        }
        
        /// <summary>
        /// Scrollt zu einem bestimmten Section-Header.
        /// </summary>
        /// <param name="sectionAnchor">Das GameObject am Section-Header (SectionHeader_* Container).</param>
        private void ScrollToSection(GameObject sectionAnchor)
        {
            // Both checks leave the scroll position and _isScrolling unchanged when they fail.
            if (_activeScrollRect == null)
                return;

            // Cached in a field because CalculateScrollPosition reads it.
            _scrollContentRect = _activeScrollRect.content;
            if (_scrollContentRect == null)
            {
                DebugWarning("ScrollRect hat kein Content-Objekt konfiguriert");
                return;
            }
            
            // Section anchors need a RectTransform; a plain Transform child is skipped with an
            // editor warning.
            var anchorRect = sectionAnchor.GetComponent<RectTransform>();
            if (anchorRect == null)
            {
                DebugWarning($"Section-Anker '{sectionAnchor.name}' hat keine RectTransform");
                return;
            }
            
            // Berechne normalisierte Scroll-Position (0 = ganz unten, 1 = ganz oben)
            float normalizedPos = CalculateScrollPosition(anchorRect);
            // Example: with the anchor at 150 units below the content top, 1000 units of content
            // and a 400-unit viewport, the target y becomes 0.75.
            _targetScrollPosition = new Vector2(_activeScrollRect.normalizedPosition.x, normalizedPos);
           
            if (smoothScrolling)
            {
                // Only arms the animation; Update then calls SmoothScroll each frame until the
                // target is reached.
                _isScrolling = true;
                // Smooth animation
            }
            else
            {
                // Without smoothing, the jump happens at once and _isScrolling stays false.
                _activeScrollRect.normalizedPosition = _targetScrollPosition;
            }
        }
        
        /// <summary>
        /// Berechnet die normalisierte Scroll-Position für einen Anker.
        /// </summary>
        private float CalculateScrollPosition(RectTransform anchorRect)
        {
            // Treats the negated anchoredPosition.y as the distance below the content top, which
            // matches only when the anchor's anchors sit at the content's top edge.
            if (_scrollContentRect == null || _activeScrollRect == null)
                return 0f;
            
            // Anker-Position in Content-Space (y-Achse ist bei Unity nach oben gerichtet)
            float anchorYPos = -anchorRect.anchoredPosition.y;
            
            // Content-Höhe (die volle Höhe des scrollbaren Inhalts)
            float contentHeight = _scrollContentRect.rect.height;
            
            // Sichtbare Höhe (Viewport)
            var viewport = _activeScrollRect.viewport != null ? _activeScrollRect.viewport : _activeScrollRect.GetComponent<RectTransform>();
            // Uses the ScrollRect's own rect when no viewport is set.
            float viewportHeight = viewport.rect.height;
            
            // Max scrollbare Distanz
            float maxScroll = contentHeight - viewportHeight;
            
            // When everything fits in the viewport, there is nothing to scroll and the top
            // position is returned.
            if (maxScroll <= 0)
                return 1f; // Inhalt ist kleiner als Viewport
            
            // Normalisierte Position (0 = ganz unten, 1 = ganz oben)
            // Wenn anchorYPos = 0 → ganz oben → scroll = 1
            // Wenn anchorYPos = maxScroll → ganz unten → scroll = 0
            float normalizedScroll = 1f - (anchorYPos / maxScroll);
            
            // Example: content 1000, viewport 400, so maxScroll 600; an anchor at 150 gives 1 −
            // 150/600 = 0.75, and one at 800 gives −0.33, clamped to 0 (bottom).
            return Mathf.Clamp01(normalizedScroll);
        }
        
        /// <summary>
        /// Smoothe Scroll-Animation in Update().
        /// </summary>
        private void SmoothScroll()
        {
            // Leaves _isScrolling set if the ScrollRect vanished, so the call repeats harmlessly
            // each frame.
            if (_activeScrollRect == null)
                return;

            // Moves a fixed fraction of the remaining gap per frame: with scrollSpeed 10 and
            // deltaTime 0.016 the factor is 0.16, so motion slows as it nears the target; a factor
            // of 1 or more snaps at once.
            _activeScrollRect.normalizedPosition = Vector2.Lerp(
                _activeScrollRect.normalizedPosition, 
                _targetScrollPosition, 
                Time.deltaTime * scrollSpeed
            );
            
            // Prüfe ob Ziel erreicht wurde
            if (Vector2.Distance(_activeScrollRect.normalizedPosition, _targetScrollPosition) < 0.001f)
            {
                // The exponential approach never quite lands, so it snaps once within 0.001 and
                // stops the animation.
                _activeScrollRect.normalizedPosition = _targetScrollPosition;
                _isScrolling = false;
            }
        }
        
        // ===== Debug Logging Helpers =====
        
        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        private void DebugLog(string message)
        {
            Debug.Log(message);
        }
        
        /// <summary>
        /// Calls to these helpers are compiled out unless UNITY_EDITOR is defined, so their
        /// messages are not built in player builds.
        /// </summary>
        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        private void DebugWarning(string message)
        {
            Debug.LogWarning(message);
        }
        
        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        private void DebugError(string message)
        {
            Debug.LogError(message);
        }
    }

    /// <summary>
    /// Repräsentiert einen Haupt-Tab (TopBar).
    /// </summary>
    [System.Serializable]
    public class MenuTab
    {
        /// <summary>
        /// Activated when this tab is chosen and deactivated when any other tab is chosen; it is
        /// also the first place searched for an ISettingsPanel.
        /// </summary>
        [Tooltip("Content-Root GameObject (wird aktiviert wenn Tab gewählt)")]
        public GameObject contentRoot;

        [Space]
        [Tooltip("[Optional] ScrollView dieses Tabs (überschreibt den globalen Fallback)")]
        public ScrollRect scrollView;

        /// <summary>
        /// When set, subTabs is overwritten by the discovered headers each time the tab opens.
        /// </summary>
        [Tooltip("[Optional] Container dessen Kinder als Sections dienen.\nKinder die mit 'SectionHeader_' beginnen werden automatisch als SubBar-Navigation erkannt.\nErfordert scrollView (oder globalen Fallback-ScrollView).")]
        public Transform sectionContainer;

        /// <summary>
        /// Entry order sets the sub-tab index used by the SubBar buttons and by Back, which returns
        /// to entry 0.
        /// </summary>
        [Tooltip("Manuelle Sub-Tabs (Panel-Modus: jeder SubTab schaltet ein contentRoot-Panel)")]
        public List<MenuSubTab> subTabs = new List<MenuSubTab>();
    }

    /// <summary>
    /// Repräsentiert einen Sub-Tab (SubBar-Eintrag).
    /// </summary>
    [System.Serializable]
    public class MenuSubTab
    {
        /// <summary>
        /// Activated only in panel mode, when neither the tab nor the global fallback has a
        /// ScrollRect.
        /// </summary>
        [Tooltip("Content-Root GameObject (Panel-Modus): wird aktiviert wenn SubTab gewählt")]
        public GameObject contentRoot;

        /// <summary>
        /// In scroll mode a sub-tab without an anchor changes the selection but does not scroll.
        /// </summary>
        [Tooltip("Section-Anker im ScrollView (automatisch befüllt bei Auto-Discovery; kann auch manuell gesetzt werden)")]
        public GameObject sectionAnchor;
    }
}
