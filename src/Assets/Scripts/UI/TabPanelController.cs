using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace BrasaVia.UI
{
    /// <summary>
    /// Generisches, wiederverwendbares Tab-Panel.
    /// Ein Button-Item und ein Content-Panel werden als Paar angelegt.
    /// Nur die aktive Tab-Seite ist sichtbar, der Rest ist deaktiviert.
    /// Reihenfolge der tabs[]-Eintraege ist die Anzeigereihenfolge im Inspector.
    /// 
    /// Setup pro Tab:
    /// 1. Leeres GameObject erstellen (Name nach Tab benennen, z.B. "Tab_Gameplay")
    /// 2. Button + TextMeshProUGUI als Child
    /// 3. Leeres GameObject als Content-Panel (Name nach Tab, z.B. "Content_Gameplay")
    /// 4. In tabs[]-Inspector eintragen: tabButton + tabContent Paar
    /// </summary>
    public class TabPanelController : MonoBehaviour
    {
        [Serializable]
        public class TabEntry
        {
            public Button tabButton;
            public GameObject tabContent;

            public TabEntry() { }
        }

        [Header("Tabs (Reihenfolge = Anzeigereihenfolge)")]
        public TabEntry[] tabs = Array.Empty<TabEntry>();

        [Header("Farben")]
        public Color activeColor   = new Color(0.2f, 0.45f, 0.75f);
        public Color inactiveColor = new Color(0.1f, 0.12f, 0.18f);

        [Header("Text-Farben (optional)")]
        public Color activeTextColor   = Color.white;
        public Color inactiveTextColor = new Color(0.6f, 0.65f, 0.7f);

        protected int _activeIndex = -1;
        public int ActiveIndex => _activeIndex;

        /// <summary>
        /// Subclasses overriding Awake must call base, or no tab button gets a listener.
        /// </summary>
        protected virtual void Awake()
        {
            for (int i = 0; i < tabs.Length; i++)
            {
                // Per-iteration copy; capturing `i` directly would make every button call
                // SwitchTo(tabs.Length).
                int idx = i;
                tabs[i].tabButton?.onClick.AddListener(() => SwitchTo(idx));
            }
        }

        private void Start()
        {
            // Until this runs, ActiveIndex stays -1 and all content panels keep their scene state.
            if (tabs.Length > 0)
                SwitchTo(0);
        }

        /// <summary>
        /// Wechselt zum Tab mit dem angegebenen Index (0-basiert).
        /// </summary>
        public void SwitchTo(int index)
        {
            // An out-of-range index changes nothing and does not call OnTabChanged.
            if (index < 0 || index >= tabs.Length) return;

            // Switching to the tab that is already active re-applies all colors and calls
            // OnTabChanged again.
            _activeIndex = index;

            for (int i = 0; i < tabs.Length; i++)
            {
                bool active = (i == index);

                // Content-Panel sofort umschalten
                if (tabs[i].tabContent != null)
                    tabs[i].tabContent.SetActive(active);

                Button btn = tabs[i].tabButton;
                if (btn == null) continue;

                // Button-Farben direkt setzen (ohne Animation, sofortige Reaktion)
                var block = btn.colors;
                block.normalColor      = active ? activeColor : inactiveColor;
                // An inactive button brightens each channel by 0.05 on hover: (0.1, 0.12, 0.18)
                // becomes (0.15, 0.17, 0.23). The new color has alpha 1.
                block.highlightedColor = active ? activeColor : new Color(
                    inactiveColor.r + 0.05f, inactiveColor.g + 0.05f, inactiveColor.b + 0.05f);
                // An inactive button that holds selection shows activeColor until it is
                // deselected.
                block.selectedColor    = activeColor;
                // ColorBlock is a struct, so the modified copy must be assigned back.
                btn.colors = block;

                // Text-Farbe setzen
                var txt = btn.GetComponentInChildren<TextMeshProUGUI>();
                if (txt != null)
                    txt.color = active ? activeTextColor : inactiveTextColor;
            }

            OnTabChanged(_activeIndex);
        }

        /// <summary>
        /// Wechselt zu einem Tab anhand seines Content-GameObject-Namens.
        /// Nuetzlich fuer externen Code (Navigation, Settings-Screen-Sprung).
        /// </summary>
        public void SwitchTo(string contentName)
        {
            for (int i = 0; i < tabs.Length; i++)
            {
                // Case-insensitive; the first match wins, and no match does nothing.
                if (tabs[i].tabContent != null &&
                    tabs[i].tabContent.name.Equals(contentName, StringComparison.OrdinalIgnoreCase))
                {
                    SwitchTo(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Called after panels and colors are updated, once per valid SwitchTo.
        /// </summary>
        protected virtual void OnTabChanged(int index) { }
    }
}
