/*
 * Describes one sub-menu button as Inspector-editable data. SubMenuButton reads its label,
 * shortcut, icon, click event and enabled flag, and SubMenuManager uses requiredContext to decide
 * whether a button is created at all.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;

namespace BrasaVia.UI
{
    /// <summary>
    /// Datenstruktur für einen Sub-Menu-Button.
    /// Wird in PlayerMenu Inspector editiert und an SubMenuManager übergeben.
    /// </summary>
    [Serializable]
    public class SubMenuItem
    {
        [Header("Localization")]
        [Tooltip("Localized String für Button-Text (empfohlen)")]
        public LocalizedString localizedLabel;

        /// <summary>
        /// Shown only when UsesLocalization is false, but SubMenuManager still uses it for object
        /// names and log messages even for localized items.
        /// </summary>
        [Tooltip("Fallback: Plain Text wenn localizedLabel leer ist")]
        public string label = "Button";

        [Tooltip("Keyboard-Shortcut (z.B. 'F1', 'ESC')")]
        public string shortcut = "";

        [Header("Visuals")]
        [Tooltip("Optional: Icon für den Button")]
        public Sprite icon;

        [Header("Behavior")]
        [Tooltip("Action die ausgeführt wird beim Klick")]
        public UnityEvent onClick = new UnityEvent();

        [Tooltip("Ist dieser Button aktiv/klickbar?")]
        public bool isEnabled = true;

        /// <summary>
        /// SubMenuManager.ShouldShowItem shows Always items everywhere, SpaceOnly only when
        /// undocked and DockedOnly only when docked; any other value hides the item.
        /// </summary>
        [Tooltip("Context-Requirement (kann verwendet werden für weitere Filterung)")]
        public MenuContext requiredContext;

        /// <summary>
        /// Localized mode needs both a LocalizedString object and a non-empty reference; otherwise
        /// the plain label is used.
        /// </summary>
        public bool UsesLocalization => localizedLabel != null && !localizedLabel.IsEmpty;
    }
}
