using UnityEngine;
using BrasaVia.Core;

namespace BrasaVia.UI
{
    // ════════════════════════════════════════════════════════════════
    // ShipPanelController
    // Root-Controller für ShipPanel — verwaltet die 4 Tabs:
    //   Tab 0: Übersicht
    //   Tab 1: Skills
    //   Tab 2: Computer   (nur gedockt)
    //   Tab 3: Shop       (nur gedockt)
    // ════════════════════════════════════════════════════════════════
    public class ShipPanelController : TabPanelController
    {
        [Header("Tab-Referenzen")]
        public ShipPanelOverview overviewPanel;

        /// <summary>
        /// Docking may have changed while the panel was hidden, so the Computer and Shop tabs are
        /// re-evaluated each time it opens.
        /// </summary>
        void OnEnable() => UpdateDockedTabs();

        protected override void OnTabChanged(int index)
        {
            // Only the overview re-reads session data on a tab switch; the other tabs get nothing
            // from this override.
            if (index == 0)
                overviewPanel?.Refresh();
        }

        public void UpdateDockedTabs()
        {
            // A missing session counts as undocked, so tabs 2 and 3 stay hidden.
            bool docked = GameSession.Instance != null && GameSession.Instance.IsDocked;
            SetTabVisible(2, docked); // Computer
            SetTabVisible(3, docked); // Shop
            // Fallback: falls aktiver Tab plötzlich nicht mehr sichtbar → Übersicht
            if (!docked && (_activeIndex == 2 || _activeIndex == 3))
                SwitchTo(0);
        }

        void SetTabVisible(int index, bool visible)
        {
            // A tab array shorter than the index is tolerated; that tab is simply skipped.
            if (index >= tabs.Length) return;
            if (tabs[index].tabButton != null)
                tabs[index].tabButton.gameObject.SetActive(visible);
            // Content explizit verstecken/zeigen: falls SwitchTo() denselben Index liefert
            // (Early-Return bei _activeIndex == index), würde sonst wieder-sichtbar bleiben
            if (tabs[index].tabContent != null)
                tabs[index].tabContent.SetActive(visible && _activeIndex == index);
        }
    }
}
