/*
 * Builds the sub-menu bar for whichever main button was clicked. PopulateSubBar checks its
 * references, destroys the previous buttons, reads the docked state once and keeps only items
 * whose required context matches it. Each kept item gets a prefab instance under the container,
 * set up through SubMenuButton.Initialize. The instances are stored in _activeButtons so the next
 * ClearSubBar can destroy them, while SetSubBarVisible only shows or hides the container.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BrasaVia.UI
{
    /// <summary>
    /// Verwaltet die dynamische Sub-Menu-Bar.
    /// Instanziiert/zerstört Sub-Buttons basierend auf aktivem Hauptmenü.
    /// </summary>
    public class SubMenuManager : MonoBehaviour
    {
        [Header("Container")]
        [Tooltip("Container wo Submenu-Buttons instanziiert werden (z.B. HorizontalLayoutGroup)")]
        [SerializeField] private Transform subBarContainer;

        [Header("Prefab")]
        [Tooltip("Prefab für Submenu-Buttons (mit SubMenuButton Component)")]
        [SerializeField] private GameObject subMenuButtonPrefab;

        [Header("Settings")]
        [Tooltip("Debug-Logs aktivieren")]
        [SerializeField] private bool showDebugLogs = true;

        /// <summary>
        /// Holds only the buttons created here, so ClearSubBar leaves any other children of the
        /// container alone.
        /// </summary>
        private readonly List<GameObject> _activeButtons = new List<GameObject>();

        /// <summary>
        /// Befüllt die Subbar mit neuen Buttons.
        /// Wird von PlayerMenu_Manager aufgerufen wenn Hauptmenü-Button geklickt wird.
        /// </summary>
        public void PopulateSubBar(SubMenuItem[] items, MenuButton sourceButton)
        {
            // Both reference checks return before ClearSubBar runs, so the buttons already shown
            // stay in place.
            if (subBarContainer == null)
            {
                Debug.LogError("[SubMenuManager] subBarContainer nicht zugewiesen!");
                return;
            }

            if (subMenuButtonPrefab == null)
            {
                Debug.LogError("[SubMenuManager] subMenuButtonPrefab nicht zugewiesen!");
                return;
            }

            // Clear existing
            ClearSubBar();

            // Reached after the clear, so null or empty items leave the bar empty.
            if (items == null || items.Length == 0)
            {
                if (showDebugLogs)
                    Debug.Log("[SubMenuManager] Keine SubMenuItems zum Anzeigen.");
                return;
            }

            // Context-Check (nutzt existierende MenuContext-Logik)
            bool isDocked = Core.GameSession.Instance?.IsDocked ?? false;

            // A missing GameSession counts as not docked, so SpaceOnly items appear and DockedOnly
            // items are skipped.
            foreach (var item in items)
            {
                // Check ob Item im aktuellen Context sichtbar sein soll
                if (!ShouldShowItem(item, isDocked))
                {
                    if (showDebugLogs)
                        Debug.Log($"[SubMenuManager] Item '{item.label}' übersprungen (Context-Mismatch)");
                    continue;
                }

                // Instanziiere Button
                GameObject btnObj = Instantiate(subMenuButtonPrefab, subBarContainer);
                // Named after the plain label even for localized items; equal labels give equal
                // names, which tracking doesn't rely on because the list stores references.
                btnObj.name = "SubBtn_" + item.label;

                var subBtn = btnObj.GetComponent<SubMenuButton>();
                if (subBtn != null)
                {
                    subBtn.Initialize(item);
                }
                else
                {
                    Debug.LogWarning("[SubMenuManager] Prefab hat keine SubMenuButton Component!");
                }

                // Added even when the component is missing, so the object is still destroyed by
                // the next clear.
                _activeButtons.Add(btnObj);

                if (showDebugLogs)
                    Debug.Log($"[SubMenuManager] SubMenu-Button erstellt: '{item.label}'");
            }

            // The count covers only items that passed the context filter, e.g. 5 items with 2
            // skipped logs 3.
            if (showDebugLogs)
                Debug.Log($"[SubMenuManager] Subbar befüllt mit {_activeButtons.Count} Buttons für '{sourceButton.buttonType}'");
        }

        /// <summary>
        /// Entfernt alle Sub-Menu-Buttons aus der Bar.
        /// </summary>
        public void ClearSubBar()
        {
            foreach (var btn in _activeButtons)
            {
                if (btn != null)
                {
                    // Destroy takes effect at the end of the frame, so old buttons remain in the
                    // container until then even though the list is cleared right away; the null
                    // check skips objects already destroyed elsewhere.
                    Destroy(btn);
                }
            }
            _activeButtons.Clear();

            if (showDebugLogs)
                Debug.Log("[SubMenuManager] Subbar geleert");
        }

        /// <summary>
        /// Prüft ob Item im aktuellen Context sichtbar sein soll.
        /// </summary>
        private bool ShouldShowItem(SubMenuItem item, bool isDocked)
        {
            // With isDocked true: Always is shown, SpaceOnly hidden, DockedOnly shown; with false,
            // SpaceOnly and DockedOnly swap.
            switch (item.requiredContext)
            {
                case MenuContext.Always:
                    return true;
                case MenuContext.SpaceOnly:
                    return !isDocked;
                case MenuContext.DockedOnly:
                    return isDocked;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Blendet den Subbar-Container ein oder aus.
        /// </summary>
        public void SetSubBarVisible(bool visible)
        {
            if (subBarContainer != null)
            {
                // Hiding the container keeps the buttons and _activeButtons intact, so showing it
                // again restores the same bar without rebuilding it.
                subBarContainer.gameObject.SetActive(visible);
            }
        }
    }
}
