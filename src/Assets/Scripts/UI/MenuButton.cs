/*
 * Holds the inspector settings for one main-bar button of the fullscreen menu and decides whether
 * that button shows for the current docked state. Its submenu is configured either as a list of
 * entries flagged for dynamic creation or as a fixed panel. The class itself only evaluates
 * visibility.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace BrasaVia.UI
{
    /// <summary>
    /// Ein Button der Hauptleiste im dynamischen Fullscreen-Menü (FullScreenMenuControllerDynamic).
    /// Öffnet entweder dynamische Sub-Menü-Einträge (SubMenuManager) oder ein Submenu-Panel.
    /// </summary>
    public class MenuButton : MonoBehaviour
    {
        [Header("Button")]
        [Tooltip("Typ des Buttons (Logout wird gesondert behandelt)")]
        public MenuButtonType buttonType;

        [Tooltip("Klickbarer Button")]
        public Button button;

        [Tooltip("Wann der Button sichtbar ist (immer, nur im All, nur angedockt)")]
        public MenuContext requiredContext;

        [Header("Submenu")]
        [Tooltip("Sub-Menü-Einträge dynamisch über den SubMenuManager erzeugen")]
        public bool useDynamicSubmenu;

        [Tooltip("Einträge der Sub-Leiste (nur mit useDynamicSubmenu)")]
        public SubMenuItem[] subMenuItems = Array.Empty<SubMenuItem>();

        [Tooltip("Alternativ: festes Submenu-Panel")]
        public GameObject submenuPanel;

        /// <summary>Sichtbar im aktuellen Kontext (angedockt oder im All)?</summary>
        public bool ShouldBeVisible(bool isDocked)
        {
            // Example: a SpaceOnly button with isDocked true returns false and is hidden.
            switch (requiredContext)
            {
                case MenuContext.Always:     return true;
                case MenuContext.SpaceOnly:  return !isDocked;
                case MenuContext.DockedOnly: return isDocked;
                // Any MenuContext value not listed above also hides the button.
                default:                     return false;
            }
        }
    }
}
