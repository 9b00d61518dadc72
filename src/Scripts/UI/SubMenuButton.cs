/*
 * Turns one SubMenuItem into a visible button. Awake fills in any reference left unassigned,
 * finding the Button on this object and the label, shortcut and icon among the children named
 * Label, Shortcut and Icon. Initialize then copies the item's text, shortcut, icon, enabled state
 * and click event onto those parts. A localized label is kept current through the
 * LocalizedString's StringChanged event; otherwise the plain label is written once. OnDestroy
 * removes that subscription and the click listeners.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Localization;

namespace BrasaVia.UI
{
    /// <summary>
    /// Repräsentiert einen einzelnen Sub-Menu-Button in der Subbar.
    /// Wird von SubMenuManager instanziiert und konfiguriert.
    /// 
    /// HIERARCHIE für Prefab:
    /// ├── Button (Image + Button Component)
    /// └── LayoutElement (MUSS hinzugefügt werden - siehe Unity Setup Guide)
    /// </summary>
    public class SubMenuButton : MonoBehaviour
    {
        [Header("UI References")]
        public TextMeshProUGUI labelText;
        public TextMeshProUGUI shortcutText;
        public Image iconImage;
        public Button button;

        private SubMenuItem _data;
        private LocalizedString _localizedLabel;

        void Awake()
        {
            // Auto-find components falls nicht assigned
            if (button == null) button = GetComponent<Button>();
            // transform.Find searches only direct children by exact name; if a child is missing,
            // the ?. leaves the field null, and every later use checks for null.
            if (labelText == null) labelText = transform.Find("Label")?.GetComponent<TextMeshProUGUI>();
            if (shortcutText == null) shortcutText = transform.Find("Shortcut")?.GetComponent<TextMeshProUGUI>();
            if (iconImage == null) iconImage = transform.Find("Icon")?.GetComponent<Image>();
        }

        /// <summary>
        /// Initialisiert den Button mit SubMenuItem-Daten.
        /// Wird von SubMenuManager aufgerufen.
        /// </summary>
        public void Initialize(SubMenuItem data)
        {
            _data = data;

            // Label setzen
            if (data.UsesLocalization)
            {
                // Localization-Modus
                _localizedLabel = data.localizedLabel;
                if (_localizedLabel != null)
                {
                    // The subscription rewrites the label whenever the locale changes, and
                    // OnDestroy removes it so the LocalizedString stops calling into a destroyed
                    // button.
                    _localizedLabel.StringChanged += OnLocalizedLabelChanged;
                    // Reading the string once here fills the label immediately instead of leaving
                    // it blank until the first StringChanged arrives.
                    UpdateLabelText(_localizedLabel.GetLocalizedString());
                }
            }
            else
            {
                // Plain-Text-Modus
                UpdateLabelText(data.label);
            }

            // Shortcut
            if (shortcutText != null)
            {
                // A shortcut of "F1" is shown as "[F1]"; a null or empty shortcut clears the text
                // and hides the whole shortcut object.
                shortcutText.text = string.IsNullOrEmpty(data.shortcut) ? "" : $"[{data.shortcut}]";
                shortcutText.gameObject.SetActive(!string.IsNullOrEmpty(data.shortcut));
            }

            // Icon
            if (iconImage != null)
            {
                if (data.icon != null)
                {
                    iconImage.sprite = data.icon;
                    iconImage.gameObject.SetActive(true);
                }
                else
                {
                    iconImage.gameObject.SetActive(false);
                }
            }

            // Button
            if (button != null)
            {
                button.interactable = data.isEnabled;
                // Clearing first means a repeated Initialize leaves only one runtime listener, so
                // a click never fires an earlier item's event.
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(() =>
                {
                    // The lambda captures data, so a click invokes that item's UnityEvent,
                    // including any listeners set on it in the Inspector.
                    data.onClick?.Invoke();
                });
            }
        }

        private void OnLocalizedLabelChanged(string newValue)
        {
            UpdateLabelText(newValue);
        }

        private void UpdateLabelText(string text)
        {
            if (labelText != null)
            {
                labelText.text = text;
            }
        }

        void OnDestroy()
        {
            // Cleanup Localization-Subscription
            if (_localizedLabel != null)
            {
                _localizedLabel.StringChanged -= OnLocalizedLabelChanged;
            }

            // Cleanup Button-Listener
            if (button != null)
            {
                button.onClick.RemoveAllListeners();
            }
        }
    }
}
