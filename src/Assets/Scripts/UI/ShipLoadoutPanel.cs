/*
 * Shows the current ship's name and class and a set of slot markers placed in the inspector.
 * Clicking a marker highlights it and fills a detail area from GameSession's equipped weapons or
 * modules. Each OnEnable re-reads the header, rewires the marker buttons, resets their colours and
 * selects nothing, which hides the details. Weapon slots are matched by slot index alone, while
 * the other categories also need the module's type string to fit the slot category. The detail
 * area switches between item texts, an "empty slot" text and nothing at all.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using BrasaVia.Core;

namespace BrasaVia.UI
{
    /// <summary>
    /// Schiffs-Loadout: Slot-Marker am Schiffsbild, Details zum ausgeruesteten Item im Detail-Panel.
    /// </summary>
    public class ShipLoadoutPanel : MonoBehaviour
    {
        [Header("Schiff – Header")]
        [Tooltip("Schiffsbild (Image)")]
        public Image shipImage;
        [Tooltip("Schiffsname (TextMeshProUGUI)")]
        public TextMeshProUGUI shipNameText;
        [Tooltip("Schiffsklasse (TextMeshProUGUI)")]
        public TextMeshProUGUI shipClassText;

        [Header("Slot-Marker (auf dem Schiffsbild positioniert)")]
        [Tooltip("Liste aller Slot-Marker – im Inspector per RectTransform platzieren.")]
        public List<SlotMarkerUI> slotMarkers = new List<SlotMarkerUI>();

        [Header("Detail-Panel (links)")]
        [Tooltip("Das gesamte linke Detail-Panel")]
        public GameObject detailPanel;
        [Tooltip("Icon des ausgeruesteten Items")]
        public Image detailItemIcon;
        [Tooltip("Name des Items")]
        public TextMeshProUGUI detailItemName;
        [Tooltip("Slot-Kategorie / Typ (z.B. 'Waffe · Kinetisch')")]
        public TextMeshProUGUI detailItemType;
        [Tooltip("Stats-Text (mehrzeilig: Schaden, Cooldown, etc.)")]
        public TextMeshProUGUI detailItemStats;
        [Tooltip("Text wenn Slot leer ist")]
        public TextMeshProUGUI emptySlotText;
        [Tooltip("Hinweis 'Nur in Station ruestbar' (wird bei Nicht-Stations-Slots ausgeblendet)")]
        public GameObject stationOnlyHint;

        [Header("Farben – Slot-Marker")]
        public Color highlightActive   = new Color(0.2f, 0.5f, 1f, 0.85f);
        public Color highlightInactive = new Color(0f,   0f,   0f, 0f);
        public Color colorWeapon       = new Color(0f, 0.85f, 1f);
        public Color colorHull         = new Color(1f, 0.45f, 0.15f);
        public Color colorEngine       = new Color(0.25f, 0.9f, 0.45f);
        public Color colorComputer     = new Color(0.8f, 0.55f, 1f);
        public Color colorCargo        = new Color(0.9f, 0.8f, 0.3f);

        /// <summary>
        /// -1 means no marker is selected.
        /// </summary>
        private int _selectedMarker = -1;

        // ─────────────────────────────────────────────
        // Lifecycle
        // ─────────────────────────────────────────────

        private void OnEnable()
        {
            // Markers are initialised before SelectMarker(-1) so that every label colour and
            // highlight is reset; the detail area then starts hidden.
            RefreshHeader();
            InitSlotMarkers();
            SelectMarker(-1);
        }

        private void RefreshHeader()
        {
            var session = GameSession.Instance;
            // Without a session the header keeps whatever text it showed before.
            if (session == null) return;

            if (shipNameText != null)
                shipNameText.text = session.CurrentShipName;
            if (shipClassText != null)
                shipClassText.text = session.CurrentShipClassDisplay;
        }

        private void InitSlotMarkers()
        {
            for (int i = 0; i < slotMarkers.Count; i++)
            {
                // The lambda needs its own copy of the index: capturing the shared loop variable
                // would hand every button the final value, slotMarkers.Count, and every click
                // would just clear the details.
                int captured = i;
                var marker = slotMarkers[i];
                // A marker without a button is skipped entirely, so its label is neither set nor
                // coloured.
                if (marker.button == null) continue;

                // OnEnable runs each time the panel is shown; clearing first keeps repeated
                // enables from stacking extra click listeners.
                marker.button.onClick.RemoveAllListeners();
                marker.button.onClick.AddListener(() => SelectMarker(captured));

                if (marker.label != null)
                {
                    marker.label.text = SlotLetter(marker.slotCategory);
                    marker.label.color = SlotColor(marker.slotCategory);
                }
                SetHighlight(marker, false);
            }
        }

        private UnityEngine.Color SlotColor(SlotCategory cat)
        {
            switch (cat)
            {
                case SlotCategory.Weapon:   return colorWeapon;
                case SlotCategory.Hull:     return colorHull;
                case SlotCategory.Engine:   return colorEngine;
                case SlotCategory.Computer: return colorComputer;
                case SlotCategory.Cargo:    return colorCargo;
                // Categories without a case get gray, "?" or "Unbekannt" in these three lookups.
                default:                    return UnityEngine.Color.gray;
            }
        }

        private static string SlotLetter(SlotCategory cat)
        {
            switch (cat)
            {
                case SlotCategory.Weapon:   return "W";
                case SlotCategory.Hull:     return "H";
                case SlotCategory.Engine:   return "E";
                case SlotCategory.Computer: return "C";
                // Cargo is lettered "F", matching its display name "Fracht" rather than the enum
                // name.
                case SlotCategory.Cargo:    return "F";
                default:                    return "?";
            }
        }

        private static string SlotCategoryName(SlotCategory cat)
        {
            switch (cat)
            {
                case SlotCategory.Weapon:   return "Waffe";
                case SlotCategory.Hull:     return "Huelle";
                case SlotCategory.Engine:   return "Antrieb";
                case SlotCategory.Computer: return "Computer";
                case SlotCategory.Cargo:    return "Fracht";
                default:                    return "Unbekannt";
            }
        }

        // ─────────────────────────────────────────────
        // Selektion
        // ─────────────────────────────────────────────

        public void SelectMarker(int index)
        {
            // The highlight loop runs first, so an out-of-range index such as -1, or 3 with three
            // markers, leaves no marker highlighted before the details are cleared.
            _selectedMarker = index;
            for (int i = 0; i < slotMarkers.Count; i++)
                SetHighlight(slotMarkers[i], i == index);

            if (index < 0 || index >= slotMarkers.Count)
            {
                ClearDetail();
                return;
            }
            ShowDetailForMarker(slotMarkers[index]);
        }

        /// <summary>
        /// Weapons and modules are held in separate session lists, so weapon slots return early and
        /// every other category searches EquippedModules.
        /// </summary>
        private void ShowDetailForMarker(SlotMarkerUI marker)
        {
            var session = GameSession.Instance;
            if (session == null) { ClearDetail(); return; }

            if (marker.slotCategory == SlotCategory.Weapon)
            {
                // Takes the first weapon with this slot index. Slot indices are zero-based and
                // shown plus one, so slotIndex 0 displays as "Waffen-Slot 1".
                var weapon = session.EquippedWeapons.FirstOrDefault(w => w.SlotIndex == marker.slotIndex);
                if (weapon == null)
                {
                    ShowEmpty($"Waffen-Slot {marker.slotIndex + 1}");
                    return;
                }

                string type = "Waffe  ·  " + LocalizeDamageType(weapon.DamageType);
                // A MaxAmmo of 0 or less is shown as "∞"; otherwise the text reads current over
                // maximum, e.g. "12 / 40". An empty key binding is shown as "-".
                string stats = $"Taste:    [{(string.IsNullOrEmpty(weapon.KeyBinding) ? "-" : weapon.KeyBinding)}]\n" +
                               $"Munition: {(weapon.MaxAmmo > 0 ? $"{weapon.CurrentAmmo} / {weapon.MaxAmmo}" : "∞")}\n" +
                               $"Status:   {(weapon.IsActive ? "Aktiv" : "Inaktiv")}";

                ShowDetail(weapon.WeaponName, type, stats);
                return;
            }

            // Matching on both slot index and category keeps, say, hull slot 0 and engine slot 0
            // apart even though they share an index.
            var module = session.EquippedModules.FirstOrDefault(
                m => m.SlotIndex == marker.slotIndex && CategoryMatchesModuleType(marker.slotCategory, m.ModuleType));

            if (module == null)
            {
                ShowEmpty($"{SlotCategoryName(marker.slotCategory)}-Slot {marker.slotIndex + 1}");
                return;
            }

            string moduleType = SlotCategoryName(marker.slotCategory) + "  ·  " + (module.IsPassive ? "Passiv" : "Aktiv");
            string moduleStats;

            if (module.IsPassive)
            {
                moduleStats = $"Typ:       Passiv\n" +
                              $"Kategorie: {LocalizeModuleType(module.ModuleType)}";
            }
            else
            {
                // F0 rounds the cooldown to whole seconds, e.g. 4.6 remaining of 10 shows
                // "Cooldown: 5s / 10s"; at zero or below the line reads "Bereit".
                moduleStats = $"Typ:    Aktiv\n" +
                              $"Taste:  [{(string.IsNullOrEmpty(module.KeyBinding) ? "-" : module.KeyBinding)}]\n" +
                              $"{(module.CooldownRemaining > 0f ? $"Cooldown: {module.CooldownRemaining:F0}s / {module.CooldownMax:F0}s" : "Status:   Bereit")}";
            }

            ShowDetail(module.ModuleName, moduleType, moduleStats);
        }

        /// <summary>
        /// Each text is re-activated because ShowEmpty and ClearDetail hide them; the empty-slot
        /// text is hidden in turn.
        /// </summary>
        private void ShowDetail(string name, string type, string stats)
        {
            if (detailItemName != null)
            {
                detailItemName.text = name;
                detailItemName.gameObject.SetActive(true);
            }
            if (detailItemType != null)
            {
                detailItemType.text = type;
                detailItemType.gameObject.SetActive(true);
            }
            if (detailItemStats != null)
            {
                detailItemStats.text = stats;
                detailItemStats.gameObject.SetActive(true);
            }
            if (emptySlotText != null) emptySlotText.gameObject.SetActive(false);
        }

        private void ShowEmpty(string slotLabel)
        {
            if (detailItemName   != null) detailItemName.gameObject.SetActive(false);
            if (detailItemType   != null) detailItemType.gameObject.SetActive(false);
            if (detailItemStats  != null) detailItemStats.gameObject.SetActive(false);
            if (emptySlotText    != null)
            {
                // The slot label gets a second line "Leer", e.g. "Antrieb-Slot 2\nLeer".
                emptySlotText.text = $"{slotLabel}\nLeer";
                emptySlotText.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Hides every detail text without changing its content; used when no marker is selected or
        /// no session exists.
        /// </summary>
        private void ClearDetail()
        {
            if (detailItemName   != null) detailItemName.gameObject.SetActive(false);
            if (detailItemType   != null) detailItemType.gameObject.SetActive(false);
            if (detailItemStats  != null) detailItemStats.gameObject.SetActive(false);
            if (emptySlotText    != null) emptySlotText.gameObject.SetActive(false);
        }

        private void SetHighlight(SlotMarkerUI marker, bool active)
        {
            if (marker.highlight != null)
                marker.highlight.color = active ? highlightActive : highlightInactive;
            if (marker.label != null)
                marker.label.color = active ? Color.white : SlotColor(marker.slotCategory);
        }

        /// <summary>Konvertiert den Schadenstyp-Bezeichner in seine deutsche Anzeigeform für das UI.</summary>
        private static string LocalizeDamageType(string t)
        {
            switch (t)
            {
                case "kinetic": return "Kinetisch";
                case "energy": return "Energie";
                case "explosive": return "Explosiv";
                case "emp": return "EMP";
                // Identifiers without a case are shown unchanged.
                default: return t;
            }
        }

        /// <summary>Konvertiert den Modul-Typbezeichner in seine lesbare deutsche Bezeichnung für die Modulanzeige.</summary>
        private static string LocalizeModuleType(string t)
        {
            switch (t)
            {
                case "hull": return "Huelle";
                case "engine": return "Antrieb";
                case "scanner": return "Scanner";
                case "special": return "Spezial";
                case "cargo": return "Fracht";
                // Identifiers without a case are shown unchanged.
                default: return t;
            }
        }

        /// <summary>Gibt wahr zurück, wenn der Modultyp zur angegebenen Slot-Kategorie passt.</summary>
        private static bool CategoryMatchesModuleType(SlotCategory cat, string moduleType)
        {
            switch (cat)
            {
                case SlotCategory.Hull:     return moduleType == "hull";
                case SlotCategory.Engine:   return moduleType == "engine";
                // Computer slots accept two module types, so either a scanner or a special module
                // fills them.
                case SlotCategory.Computer: return moduleType == "scanner" || moduleType == "special";
                case SlotCategory.Cargo:    return moduleType == "cargo";
                // Weapon slots never match here; their items are looked up in EquippedWeapons
                // instead.
                default:                    return false;
            }
        }
    }
}
