/*
 * Drives the galaxy map panel: opening it unlocks the cursor, spawns one SectorNode per sector
 * from BackendAPI, refreshes the jump drive to set the FTL range, and resolves the current sector
 * from GameSession by key. Selecting a sector fills the info panel and enables jumping only for an
 * in-range, fuelled target that is not the current sector. Range is measured in map units, while
 * the overlay and icon positions scale map coordinates by mapDisplayScale. Tutorial players can
 * reach every sector and see their home sector marked. A jump click hands the sector to
 * FTLJumpPopup and closes the map.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using BrasaVia.Data;
using BrasaVia.Network;
using BrasaVia.Core;

namespace BrasaVia.UI
{
    /// <summary>
    /// Map Controller — verwaltet Galaxie-Map-UI, Sektor-Nodes und FTL-Reichweite.
    /// Assign via Inspector: sectorNodePrefab, sectorContainer.
    /// </summary>
    public class MapController : MonoBehaviour
    {
        // ── Singleton ────────────────────────────────────────────────────────
        public static MapController Instance { get; private set; }

        /// <summary>
        /// Overwritten on every Open whose jump drive fetch succeeds, so the Inspector value only
        /// holds until the first successful fetch; a later failed fetch keeps the last computed
        /// value. It is compared directly with unscaled map distances in IsSectorInRange.
        /// </summary>
        [Header("Settings")]
        [Tooltip("FTL-Reichweite in Karten-Einheiten — nur FALLBACK, wenn der Jump-Drive nicht " +
                 "vom Server geladen werden kann (DB = Truth: jump_drives.max_range × 100 Einheiten pro Hop)")]
        public float ftlRange = 300f;
        /// <summary>
        /// Applied to the overlay once in Awake, so changing it at runtime has no effect.
        /// </summary>
        [Tooltip("FTL-Reichweiten-Overlay Farbe")]
        public Color rangeOverlayColor = new Color(0.3f, 0.8f, 1f, 0.2f);

        /// <summary>
        /// Converts map coordinates to UI pixels for the player icon and range overlay and is
        /// passed to each node's Initialize, e.g. map (150, 80) at scale 2 lands at (300, 160).
        /// </summary>
        [Tooltip("Anzeige-Vergrößerung der Karte: map_x/map_y × Faktor = UI-Pixel. " +
                 "Spreizt die Abstände zwischen den Sektoren.")]
        public float mapDisplayScale = 2f;
        [Tooltip("Größe der Sektor-Nodes (localScale-Multiplikator).")]
        public float sectorNodeScale = 1.5f;

        // Distanz-Basis: 100 Karten-Einheiten je Hop (map_connections.distance) — muss zu deinem Seed passen.
        private const float MapUnitsPerHop = 100f;

        [Header("UI References")]
        [Tooltip("Haupt-Panel (wird ein-/ausgeblendet)")]
        public GameObject mapPanel;

        /// <summary>
        /// Nodes are instantiated as its children; without it SpawnSectorNode returns early and the
        /// map has no nodes.
        /// </summary>
        [Tooltip("Container für Sektor-Nodes (RectTransform)")]
        public Transform sectorContainer;

        [Tooltip("SectorNode Prefab")]
        public GameObject sectorNodePrefab;

        [Tooltip("FTL-Reichweiten-Overlay (halbtransparenter Kreis)")]
        public Image rangeOverlay;

        [Tooltip("Aktueller Sektor Label (oben)")]
        public TMP_Text currentSectorLabel;

        [Tooltip("Ausgewählter Sektor Info-Panel (links)")]
        public GameObject sectorInfoPanel;

        [Tooltip("Sektor-Name (Info-Panel)")]
        public TMP_Text selectedSectorNameLabel;

        [Tooltip("Sektor-Beschreibung (Info-Panel)")]
        public TMP_Text selectedSectorDescriptionLabel;

        [Tooltip("Sektor-Typ Label (Safe/PvP/etc.)")]
        public TMP_Text selectedSectorTypeLabel;

        [Tooltip("Spieler-Count Label")]
        public TMP_Text selectedSectorPlayersLabel;

        /// <summary>
        /// Looked up by name in the info panel, then in the map panel, when left empty. It starts
        /// non-interactable until SelectSector finds a valid target.
        /// </summary>
        [Tooltip("Jump Button (startet FTL-Sprung)")]
        public Button jumpButton;

        [Tooltip("Close Button (X)")]
        public Button closeButton;

        /// <summary>
        /// Placed at the current sector's scaled position and activated on each Open that has a
        /// current sector.
        /// </summary>
        [Tooltip("Spieler-Schiff Icon auf der Karte (folgt dem aktuellen Sektor)")]
        public GameObject playerIcon;

        // ── State ────────────────────────────────────────────────────────────
        private SectorData _currentSector;
        /// <summary>
        /// Kept across Close, so the next Open shows the same target again.
        /// </summary>
        private SectorData _selectedSector;
        private SectorNode _highlightedNode;
        /// <summary>
        /// True while LoadSectorsAsync runs, so an Open during a pending load does not start a
        /// second fetch.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// Set once the info panel has re-registered the jump handler, so later selections do not
        /// register it again.
        /// </summary>
        private bool _jumpListenerAttached;
        /// <summary>
        /// Refreshed on each Open. It is null when the fetch fails, which HasFuelForJump treats as
        /// no restriction.
        /// </summary>
        private BackendAPI.JumpDriveDto _jumpDrive;
        /// <summary>
        /// Holds nodes in the order the backend returned the sectors; the first entry is the
        /// fallback current sector.
        /// </summary>
        private List<SectorNode> _sectorNodes = new List<SectorNode>();

        /// <summary>
        /// False when no panel is assigned.
        /// </summary>
        public bool IsOpen => mapPanel != null && mapPanel.activeSelf;

        private void Awake()
        {
            // Doppelte Instanzen (Editor + Scene) sauber aufloesen statt zu zerstoeren.
            if (Instance != null && Instance != this)
            {
                Debug.LogWarning($"[MapController] Doppelte Instanz auf '{gameObject.name}' — Komponente wird entfernt. Alte Kopie im Editor loeschen!", gameObject);
                // Destroy(this) removes only this component, leaving the GameObject and the first
                // instance's singleton registration untouched.
                Destroy(this);
                return;
            }
            Instance = this;

            // Runs before the button wiring below, so buttons found by name also receive their
            // handlers.
            AutoFindReferences();

            if (closeButton != null)
                closeButton.onClick.AddListener(Close);

            if (jumpButton != null)
            {
                jumpButton.onClick.AddListener(OnJumpButtonClicked);
                // Stays disabled until SelectSector confirms a reachable, fuelled target.
                jumpButton.interactable = false;
            }

            if (rangeOverlay != null)
            {
                rangeOverlay.color = rangeOverlayColor;
            }

            // MapPanel standardmäßig versteckt
            if (mapPanel != null)
                mapPanel.SetActive(false);
        }

        /// <summary>
        /// Findet UI-Elemente automatisch falls sie nicht im Inspector zugewiesen sind.
        /// Sucht in mapPanel nach den benannten Kindern und deren TMP_Text Komponenten.
        /// </summary>
        private void AutoFindReferences()
        {
            // sectorInfoPanel — Suche unter mehreren möglichen Namen
            if (sectorInfoPanel == null && mapPanel != null)
            {
                // Tries each name in turn across the whole map panel subtree, and the first one
                // that exists wins. ?. turns a miss into null so the next ?? alternative is tried.
                sectorInfoPanel = FindChildByName(mapPanel.transform, "sectorInfoPanel")?.gameObject
                               ?? FindChildByName(mapPanel.transform, "Panel_SektorINFO")?.gameObject
                               ?? FindChildByName(mapPanel.transform, "SektorInfo")?.gameObject
                               ?? FindChildByName(mapPanel.transform, "SectorInfo")?.gameObject;
                if (sectorInfoPanel != null)
                    Debug.Log("[MapController] sectorInfoPanel auto-gefunden: " + sectorInfoPanel.name);
                else
                    Debug.LogError("[MapController] sectorInfoPanel nicht gefunden! Bitte im Inspector zuweisen.");
            }

            // Without an info panel the label and button lookups below cannot run, so those
            // references stay as assigned in the Inspector.
            if (sectorInfoPanel == null) return;

            // TMP_Text Labels innerhalb Panel_SektorINFO finden
            if (selectedSectorNameLabel == null)
                selectedSectorNameLabel = FindTMPByName(sectorInfoPanel.transform,
                    "SEKTORNAME", "SectorName", "SektorName", "LabelName");

            if (selectedSectorDescriptionLabel == null)
                selectedSectorDescriptionLabel = FindTMPByName(sectorInfoPanel.transform,
                    "SEKTORTEXT", "SectorDesc", "SektorText", "LabelDesc", "Description");

            if (selectedSectorTypeLabel == null)
                selectedSectorTypeLabel = FindTMPByName(sectorInfoPanel.transform,
                    "SektorTypeValue", "SectorType", "LabelType");

            if (selectedSectorPlayersLabel == null)
                selectedSectorPlayersLabel = FindTMPByName(sectorInfoPanel.transform,
                    "Current_player", "PlayerCount", "LabelPlayers");

            // jumpButton
            if (jumpButton == null)
                jumpButton = FindButtonByName(sectorInfoPanel.transform,
                    "JumpButton", "BTN_Jump", "Jump", "JUMP", "Sprung", "BTN_Sprung");
            // Second pass over the full map panel, for layouts where the jump button sits outside
            // the info panel.
            if (jumpButton == null && mapPanel != null)
                jumpButton = FindButtonByName(mapPanel.transform,
                    "JumpButton", "BTN_Jump", "Jump", "JUMP", "Sprung", "BTN_Sprung");

            // Debug-Log was gefunden wurde
            string infoLog = $"[MapController] Referenzen:\n" +
                $"  Name={(selectedSectorNameLabel != null ? selectedSectorNameLabel.gameObject.name : "NULL")}\n" +
                $"  Desc={(selectedSectorDescriptionLabel != null ? selectedSectorDescriptionLabel.gameObject.name : "NULL")}\n" +
                $"  Type={(selectedSectorTypeLabel != null ? selectedSectorTypeLabel.gameObject.name : "NULL")}\n" +
                $"  Players={(selectedSectorPlayersLabel != null ? selectedSectorPlayersLabel.gameObject.name : "NULL")}\n" +
                $"  JumpBtn={(jumpButton != null ? jumpButton.gameObject.name : "NULL")}";
            Debug.Log(infoLog);
        }

        /// <summary>Rekursiv nach einem Unterobjekt mit dem angegebenen Namen suchen.</summary>
        private Transform FindChildByName(Transform parent, string name)
        {
            // Depth-first and pre-order: a child is checked, then its whole subtree, before the
            // next sibling. A deep match under an earlier child therefore beats a shallow one
            // under a later child. Returns null when nothing matches.
            foreach (Transform child in parent)
            {
                if (child.name == name) return child;
                Transform found = FindChildByName(child, name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>Sucht ein TMP_Text unter dem übergebenen Root nach einem von mehreren möglichen Namen.</summary>
        private TMP_Text FindTMPByName(Transform root, params string[] names)
        {
            // Names are tried in priority order. An object with a matching name but no TMP_Text is
            // skipped, and the next name is tried.
            foreach (var name in names)
            {
                var child = FindChildByName(root, name);
                if (child != null)
                {
                    var tmp = child.GetComponent<TMP_Text>();
                    if (tmp != null)
                    {
                        Debug.Log($"[MapController] Auto-Find TMP '{name}' gefunden.");
                        return tmp;
                    }
                }
            }
            return null;
        }

        /// <summary>Sucht einen Button unter dem übergebenen Root nach einem von mehreren möglichen Namen.</summary>
        private Button FindButtonByName(Transform root, params string[] names)
        {
            // Same name-priority scheme as FindTMPByName, but requires a Button component.
            foreach (var name in names)
            {
                var child = FindChildByName(root, name);
                if (child != null)
                {
                    var btn = child.GetComponent<Button>();
                    if (btn != null) return btn;
                }
            }
            return null;
        }

        // ─────────────────────────────────────────────────────────────────────
        // PUBLIC API
        // ─────────────────────────────────────────────────────────────────────

        public void Toggle()
        {
            // A missing panel counts as closed, so Toggle then calls Open.
            if (mapPanel != null && mapPanel.activeSelf)
                Close();
            else
                Open();
        }

        /// <summary>
        /// Being async void, it cannot be awaited: the panel and cursor change at once, and the
        /// rest follows the backend calls. Sectors load only while no nodes exist, so after a
        /// failed load the next Open retries. An Open during a pending load skips loading and
        /// continues with the nodes already present.
        /// </summary>
        public async void Open()
        {
            if (mapPanel != null)
            {
                mapPanel.SetActive(true);
                // An letzte Position verschieben → rendert über allen anderen UI-Elementen
                mapPanel.transform.SetAsLastSibling();

                // CanvasGroup sicherstellen — muss aktiv sein, sonst kein Mouse-Hover/Klick
                var cg = mapPanel.GetComponent<CanvasGroup>();
                if (cg != null)
                {
                    cg.alpha = 1f;
                    cg.interactable = true;
                    cg.blocksRaycasts = true;
                    Debug.Log("[MapController] CanvasGroup Alpha=1, interactable=true, blocksRaycasts=true");
                }

                Debug.Log($"[MapController] Karte geöffnet. Sibling Index: {mapPanel.transform.GetSiblingIndex()}/{mapPanel.transform.parent.childCount}");
            }

            // Cursor freigeben damit der Spieler auf der Karte klicken kann
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            // Sektoren nur einmalig laden — bereits gespawnte Nodes recyclen
            if (_sectorNodes.Count == 0 && !_isLoading)
                await LoadSectorsAsync();

            // Jump-Drive-Stats vom Server (Tank/Reichweite) → Reichweite muss zur Anzeige passen
            _jumpDrive = await BackendAPI.GetJumpDriveAsync();
            if (_jumpDrive != null)
            {
                float skillMul = SkillStatService.GetMultiplier("ftl_range");
                // Range in map units is hops × 100 × skill multiplier, e.g. maxRange 2 with
                // multiplier 1.25 gives 2 × 100 × 1.25 = 250.
                ftlRange = _jumpDrive.maxRange * MapUnitsPerHop * skillMul;
                Debug.Log($"[MapController] FTL-Reichweite: {ftlRange:F0} Einheiten " +
                      $"({_jumpDrive.displayName}, {_jumpDrive.maxRange} Hop(s) × Skill {skillMul:F2}) | " +
                      $"Tylonit {_jumpDrive.tylonitCurrent}/{_jumpDrive.tankSize}");
            }
            else
            {
                Debug.LogWarning($"[FALLBACK] MapController: Jump-Drive nicht vom Server geladen — Inspector-ftlRange ({ftlRange}) wird verwendet.");
            }

            // Aktuellen Sektor aus GameSession — per sectorKey auflösen (stabil über Map-Neuladen)
            string currentKey = GameSession.Instance?.CurrentSectorKey ?? "";
            // Reset first, so a key that no longer matches any node does not keep the previous
            // sector.
            _currentSector = null;
            if (!string.IsNullOrEmpty(currentKey))
            {
                foreach (var node in _sectorNodes)
                {
                    if (node.SectorData.sectorKey == currentKey)
                    { _currentSector = node.SectorData; break; }
                }
            }
            // Fallback: Kein Sektor geladen oder sectorKey nicht gefunden → ersten Sektor als Default verwenden
            if (_currentSector == null && _sectorNodes.Count > 0)
            {
                // With no nodes at all, _currentSector stays null. Every sector is then out of
                // range, and the icon and overlay updates are skipped.
                _currentSector = _sectorNodes[0].SectorData;
                Debug.LogWarning($"[MapController] Sektor '{currentKey}' nicht gefunden, Fallback auf: {_currentSector.displayName}");
            }

            UpdateCurrentSectorUI();
            UpdateRangeOverlay();
            UpdatePlayerIcon();
            // Reselecting recomputes the jump button and panel text against the range and fuel
            // just fetched.
            if (_selectedSector != null)
                SelectSector(_selectedSector);

            // Tutorial: Heimatsektor des Spielers (faction_id) auf der Galaxiekarte markieren, sonst Markierung entfernen
            if (IsTutorial())
                HighlightTutorialTarget();
            else
                foreach (var node in _sectorNodes)
                    node.SetTutorialTarget(false);
        }

        /// <summary>
        /// Hides the panel and locks and hides the cursor. It does not clear the selection.
        /// </summary>
        public void Close()
        {
            if (mapPanel != null)
                mapPanel.SetActive(false);

            // Cursor wieder sperren nach Map schließen
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        // ─────────────────────────────────────────────────────────────────────
        // LOADING
        // ─────────────────────────────────────────────────────────────────────

        private async Task LoadSectorsAsync()
        {
            // The flag is cleared in finally, so a failed fetch does not block later loads.
            _isLoading = true;
            try
            {
                Debug.Log("[MapController] Lade Sektoren vom Backend...");
                // Any exception from the request or from spawning, including iterating a null
                // list, lands in the catch below. Nodes spawned before the failure stay in
                // _sectorNodes.
                var sectors = await BackendAPI.GetSectorsAsync();

                foreach (var sector in sectors)
                    SpawnSectorNode(sector);

                Debug.Log($"[MapController] {sectors.Count} Sektoren geladen.");
            }
            catch (Exception ex)
            {
                Debug.LogError($"[MapController] Fehler beim Laden der Sektoren: {ex.Message}");
            }
            finally { _isLoading = false; }
        }

        private void SpawnSectorNode(SectorData sector)
        {
            // Each missing reference is named in one error message, and the sector is skipped, so
            // a missing prefab or container leaves the map with no nodes.
            if (sectorNodePrefab == null || sectorContainer == null)
            {
                Debug.LogError($"[MapController] Inspector-Referenz fehlt: " +
                    $"{(sectorNodePrefab == null ? "sectorNodePrefab (Prefabs/Map/sektorNode) " : "")}" +
                    $"{(sectorContainer == null ? "sectorContainer (RectTransform im mapPanel)" : "")}" +
                    $"— im Inspector der MapController-Komponente zuweisen.", this);
                return;
            }

            GameObject nodeObj = Instantiate(sectorNodePrefab, sectorContainer);
            SectorNode node = nodeObj.GetComponent<SectorNode>();

            // A prefab without SectorNode produces an instance that is destroyed again, leaving
            // the node list unchanged.
            if (node != null)
            {
                node.Initialize(sector, mapDisplayScale, sectorNodeScale);
                _sectorNodes.Add(node);
            }
            else
            {
                Debug.LogError("[MapController] SectorNode-Component fehlt auf Prefab!");
                Destroy(nodeObj);
            }
        }

        // ─────────────────────────────────────────────────────────────────────
        // SELECTION & INFO PANEL
        // ─────────────────────────────────────────────────────────────────────

        public void SelectSector(SectorData sector)
        {
            // Stored before the panel update, because UpdateSectorInfoPanel reads _selectedSector
            // rather than the argument.
            _selectedSector = sector;
            Debug.Log($"[MapController] Sektor ausgewählt: {sector.displayName}");

            UpdateSectorInfoPanel();

            // Jump-Button nur wenn erreichbar UND Tylonit im Tank vorhanden
            // (im Tutorial ist der Sprung immer erlaubt)
            bool inRange = IsSectorInRange(sector);
            bool hasFuel = HasFuelForJump();
            // Besides range and fuel, the target must differ from the current sector, so selecting
            // where the ship already is leaves the button disabled even with a full tank.
            if (jumpButton != null)
                jumpButton.interactable = inRange && hasFuel && sector.id != _currentSector?.id;

            if (!inRange)
                Debug.LogWarning($"[MapController] Sektor {sector.displayName} außerhalb FTL-Reichweite!");
            else if (!hasFuel)
                Debug.LogWarning($"[MapController] Kein Tylonit im Tank ({_jumpDrive?.tylonitCurrent ?? 0}) — Sprung gesperrt.");
        }

        /// <summary>
        /// Erreichbarkeit: Kartenabstand zwischen aktuellem und Ziel-Sektor innerhalb der FTL-Reichweite.
        /// Im Tutorial ist jeder Sektor erreichbar.
        /// </summary>
        private bool IsSectorInRange(SectorData sector)
        {
            // No current sector means nothing is reachable, even in the tutorial, because this
            // check comes first.
            if (_currentSector == null)
                return false;

            if (IsTutorial())
                return true;

            // Euclidean distance in unscaled map units. For example, current (0, 0) and target
            // (180, 240) are 300 apart, which is in range at the default ftlRange of 300 because
            // the bound is inclusive.
            return Vector2.Distance(
                new Vector2(_currentSector.mapX, _currentSector.mapY),
                new Vector2(sector.mapX, sector.mapY)) <= ftlRange;
        }

        /// <summary>Versorgung: Tylonit im Sprung-Tank erforderlich (Tutorial ausgenommen).</summary>
        private bool HasFuelForJump()
        {
            if (IsTutorial()) return true;
            if (_jumpDrive == null) return true; // DB ist Truth — ohne Datensatz nicht blockieren
            // A tank at 0 or below blocks the jump.
            return _jumpDrive.tylonitCurrent > 0;
        }

        /// <summary>
        /// Spieler gilt als Tutorial-Neuling: sitzt im Tutorial-Sektor oder kommt aus dem Login-Flow
        /// (IsNewPlayer).
        /// </summary>
        private bool IsTutorial()
        {
            var s = GameSession.Instance;
            if (s == null) return false;
            // Counts as tutorial when sitting in the sector keyed tutorial or when flagged as a
            // new player. Without a GameSession it is never tutorial.
            return s.CurrentSectorKey == "tutorial"
                || s.IsNewPlayer;
        }

        private void UpdateSectorInfoPanel()
        {
            if (sectorInfoPanel == null)
            {
                Debug.LogError("[MapController] sectorInfoPanel ist NULL! Bitte im Inspector zuweisen (Panel_SektorINFO)!");
                return;
            }

            // Panel nur anzeigen wenn ein Sektor ausgewählt ist
            sectorInfoPanel.SetActive(_selectedSector != null);

            // With no selection the panel has just been hidden, and no labels or listeners are
            // touched.
            if (_selectedSector == null) return;

            // Moved to the end of its sibling list, so the Canvas draws it after them.
            sectorInfoPanel.transform.SetAsLastSibling();

            // CanvasGroup prüfen — muss aktiv sein (sonst blocksRaycasts=false, kein Text-Rendering sichtbar)
            var cg = sectorInfoPanel.GetComponent<CanvasGroup>();
            if (cg != null)
            {
                cg.alpha = 1f;
                cg.interactable = true;
                cg.blocksRaycasts = true;
            }

            // jumpButton-Listener lazy anhängen (Panel ist jetzt sicher aktiv),
            // nicht in Awake — dort läuft es wenn Panel möglicherweise noch inaktiv war.
            if (jumpButton != null && !_jumpListenerAttached)
            {
                // Removing first drops the registration made in Awake, so a click invokes the
                // handler once rather than twice.
                jumpButton.onClick.RemoveListener(OnJumpButtonClicked);
                jumpButton.onClick.AddListener(OnJumpButtonClicked);
                _jumpListenerAttached = true;
                Debug.Log($"[MapController] jumpButton Listener (lazy) angehängt: {jumpButton.gameObject.name}");
            }
            else if (jumpButton == null)
            {
                Debug.LogWarning("[MapController] jumpButton nicht gefunden! Jump-Button in sectorInfoPanel prüfen.");
            }

            Debug.Log($"[MapController] UpdateSectorInfoPanel: {_selectedSector.displayName}, " +
                  $"Panel aktiv: {sectorInfoPanel.activeSelf}, " +
                  $"Sibling: {sectorInfoPanel.transform.GetSiblingIndex()}");

            // Name
            if (selectedSectorNameLabel != null)
                selectedSectorNameLabel.text = _selectedSector.displayName;
            else
                Debug.LogWarning("[MapController] selectedSectorNameLabel (SEKTORNAME) nicht zugewiesen!");

            // Beschreibung
            if (selectedSectorDescriptionLabel != null)
            {
                // A null description falls back to a placeholder. The tutorial hint below replaces
                // the text, while the fuel note is appended to it.
                string desc = _selectedSector.description ?? "Keine Beschreibung.";
                if (IsTutorial() && !IsSectorInRange(_selectedSector))
                {
                    // Tutorial-Hinweise nur im Tutorial anzeigen (mit Abschluss wieder frei)
                    desc = "⚠ Dieser Sektor ist während des Tutorials nicht erreichbar.\n" +
                           "Springe zu deinem Heimatsektor, um das Tutorial abzuschließen.";
                }
                // Outside the tutorial an empty tank appends a note. With no jump drive data,
                // HasFuelForJump returns true and no note appears.
                if (!IsTutorial() && !HasFuelForJump())
                    desc += "\n\nKein Tylonit im Tank — Sprung nicht möglich.";
                selectedSectorDescriptionLabel.text = desc;
            }

            // Typ-Label (Klartext auf Deutsch)
            if (selectedSectorTypeLabel != null)
                selectedSectorTypeLabel.text = _selectedSector.sectorType switch
                {
                    "safe" => "PvE Zone",
                    "contested" => "Umkämpftes Gebiet",
                    "pvp" => "PvP Zone",
                    "deep_void" => "Deep Void",
                    "instance" => "Instanz",
                    _ => "Unbekannt"
                };

            // Spieler-Anzahl
            if (selectedSectorPlayersLabel != null)
                selectedSectorPlayersLabel.text = $"{_selectedSector.currentPlayers}/{_selectedSector.maxPlayers} Piloten";
        }

        // ─────────────────────────────────────────────────────────────────────
        // HIGHLIGHT & RANGE
        // ─────────────────────────────────────────────────────────────────────

        private void UpdateCurrentSectorUI()
        {
            // The label keeps its old text without a current sector. The node loop below gives
            // every node an explicit state, so the highlight moves when the current sector
            // changes.
            if (currentSectorLabel != null && _currentSector != null)
                currentSectorLabel.text = $"Aktueller Sektor: {_currentSector.displayName}";

            // Alle Nodes durchgehen — aktuellen highlighten, Rest zurücksetzen
            foreach (var node in _sectorNodes)
                node.SetHighlighted(node.SectorData.id == _currentSector?.id);
        }

        // ─────────────────────────────────────────────────────────────────────
        // SPIELER-SCHIFF ICON
        // ─────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Verschiebt das Spieler-Schiff-Icon auf die Position des aktuellen Sektors.
        /// Wird bei jedem Kartenöffnen aufgerufen.
        /// </summary>
        private void UpdatePlayerIcon()
        {
            // Without a current sector the icon is left as it was, neither moved nor shown.
            if (playerIcon == null || _currentSector == null) return;

            var rt = playerIcon.GetComponent<RectTransform>();
            if (rt != null)
            {
                // Uses the same scaling as the range overlay, so the icon sits at the circle's
                // center, e.g. map (50, -20) at scale 2 becomes (100, -40).
                rt.anchoredPosition = new Vector2(_currentSector.mapX, _currentSector.mapY) * mapDisplayScale;
            }

            playerIcon.SetActive(true);
        }

        /// <summary>
        /// Tutorial: Heimatsektor des Spielers (Fraktion aus GameSession.FactionId) auf der
        /// Galaxiekarte markieren — SectorNode.SetTutorialTarget(true) markiert ihn als
        /// Tutorial-Ziel. Fallback-Zuordnung nach sectorKey der Fraktion, falls homeFactionId
        /// bei einem Sektor nicht gesetzt ist.
        /// </summary>
        private void HighlightTutorialTarget()
        {
            int factionId = BrasaVia.Core.GameSession.Instance?.FactionId ?? 0;
            // No session or faction 0 returns early, leaving any markers set on an earlier open
            // unchanged.
            if (factionId == 0) return;

            // Key fallback for sectors lacking homeFactionId. Unknown factions get an empty key,
            // which the check below ignores, so only homeFactionId can match them.
            string homeKey = factionId switch
            {
                1 => "alpha-prime",
                2 => "void-nexus",
                3 => "corsair-haven",
                _ => ""
            };

            foreach (var node in _sectorNodes)
            {
                // A node is marked if its homeFactionId equals the faction or its sectorKey equals
                // homeKey. Every other node is explicitly unmarked, and more than one node can be
                // marked.
                bool isTarget =
                    (node.SectorData.homeFactionId != null && node.SectorData.homeFactionId == factionId)
                    || (!string.IsNullOrEmpty(homeKey) && node.SectorData.sectorKey == homeKey);
                node.SetTutorialTarget(isTarget);
                if (isTarget)
                    Debug.Log($"[MapController] Tutorial-Ziel markiert: {node.SectorData.displayName} (sectorKey={node.SectorData.sectorKey})");
            }

            Debug.Log($"[MapController] Tutorial: Heimatsektor für Fraktion {factionId} sucht nach '{homeKey}'.");
        }

        private void UpdateRangeOverlay()
        {
            // Skipped without a current sector, so the circle keeps its last placement.
            if (rangeOverlay == null || _currentSector == null) return;

            var rt = rangeOverlay.GetComponent<RectTransform>();
            if (rt == null) return;

            rt.anchoredPosition = new Vector2(_currentSector.mapX, _currentSector.mapY) * mapDisplayScale;

            // The radius ftlRange is converted to pixels and doubled for the diameter, e.g. range
            // 300 at scale 2 gives 1200 × 1200. This matches the in-range test because center and
            // radius use the same scale.
            float diameter = ftlRange * 2f * mapDisplayScale;
            rt.sizeDelta = new Vector2(diameter, diameter);
        }

        // ─────────────────────────────────────────────────────────────────────
        // JUMP
        // ─────────────────────────────────────────────────────────────────────

        private void OnJumpButtonClicked()
        {
            Debug.Log("[MapController] OnJumpButtonClicked() aufgerufen!");
            
            if (_selectedSector == null)
            {
                Debug.LogWarning("[MapController] Kein Sektor ausgewählt!");
                return;
            }

            // Range is evaluated again with the current values at click time; when out of range
            // the map stays open.
            if (!IsSectorInRange(_selectedSector))
            {
                Debug.LogWarning("[MapController] Sektor außerhalb FTL-Reichweite!");
                return;
            }

            Debug.Log($"[MapController] Starte FTL-Sprung zu {_selectedSector.displayName}...");
            
            // FTL-Popup mit vorausgewähltem Ziel öffnen
            if (FTLJumpPopup.Instance != null)
            {
                // The jump itself is left to FTLJumpPopup, with the selected sector as its target.
                FTLJumpPopup.Instance.StartJump(_selectedSector);
                Debug.Log("[MapController] FTLJumpPopup.StartJump() aufgerufen!");
            }
            else
            {
                Debug.LogWarning("[MapController] FTLJumpPopup.Instance nicht gefunden!");
            }
            
            Debug.Log("[MapController] Schließe Map...");
            // Runs even when no popup exists, so after a click that passes the checks the map
            // always closes and the cursor is relocked.
            Close();
        }
    }
}
