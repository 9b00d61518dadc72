using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Tables;
using TMPro;

namespace BrasaVia.UI
{
    /// <summary>
    /// Füllt ein Dropdown mit lokalisierten Optionen (LocalizedString je Option).
    /// 
    /// MULTI-LANGUAGE SUPPORT:
    /// - Unity Localization ist KOMPLETT integriert
    /// - Globaler LocalizationSettings.SelectedLocale bestimmt die Sprache
    /// - Bei Sprachwechsel wird das Dropdown neu gefüllt
    /// 
    /// Setup im Inspektor:
    /// 1. Hänge dieses Script ans TMP_Dropdown
    /// 2. Trage die Localized Strings für jede Option ein
    /// 3. Trage die sprachunabhängigen Value Keys ein (z.B. feature_request, uiux)
    /// 4. Script füllt Dropdown mit Optionen in vordefinierter Reihenfolge
    /// </summary>
    [RequireComponent(typeof(TMP_Dropdown))]
    public class LocalizedDropdownOptions : MonoBehaviour
    {
        [Header("Localized Options")]
        [Tooltip("Localized Strings für jede Dropdown-Option")]
        public List<LocalizedString> localizedOptions = new List<LocalizedString>();
        
        [Header("Value Keys (für Backend)")]
        [Tooltip("Sprachunabhängige Keys für Backend (z.B. 'feature_request', 'uiux')")]
        public List<string> valueKeys = new List<string>();
        
        private TMP_Dropdown _dropdown;
        /// <summary>
        /// Holds the index across ClearOptions so it can be restored after the refill.
        /// </summary>
        private int _selectedValue;
        
        void Awake()
        {
            _dropdown = GetComponent<TMP_Dropdown>();
        }
        
        void Start()
        {
            // Fülle Dropdown mit Optionen
            PopulateDropdown();
            
            // Listener für Sprachwechsel
            foreach (var locStr in localizedOptions)
            {
                // Each string's handler refills the whole list, so with N options one language
                // switch can rebuild the dropdown up to N times.
                locStr.StringChanged += OnStringChanged;
            }
        }
        
        void OnDestroy()
        {
            // Must match the handlers added in Start.
            foreach (var locStr in localizedOptions)
            {
                locStr.StringChanged -= OnStringChanged;
            }
        }
        
        /// <summary>
        /// Füllt das Dropdown mit lokalisierten Optionen.
        /// </summary>
        void PopulateDropdown()
        {
            if (_dropdown == null)
                return;
            
            // Aktuell gewählter Wert speichern
            _selectedValue = _dropdown.value;
            
            // Leere bestehende Optionen
            _dropdown.ClearOptions();
            
            // Lade lokalisierte Strings
            var options = new List<TMP_Dropdown.OptionData>();
            
            // Option order follows localizedOptions. valueKeys has to use the same order so that
            // index i pairs text and key.
            foreach (var locStr in localizedOptions)
            {
                string localizedText = locStr.GetLocalizedString();
                options.Add(new TMP_Dropdown.OptionData(localizedText));
            }
            
            // Füge alle Optionen hinzu
            _dropdown.AddOptions(options);
            
            // Stelle vorherigen Wert wieder her (falls gültig)
            if (_selectedValue < _dropdown.options.Count)
            {
                // Restored only if the new list is long enough.
                _dropdown.value = _selectedValue;
            }
            
            // Aktualisiere Anzeige
            _dropdown.RefreshShownValue();
            
            Debug.Log($"[LocalizedDropdownOptions] Dropdown gefüllt mit {options.Count} Optionen");
        }
        
        /// <summary>
        /// Wird aufgerufen wenn sich ein String ändert (Sprachwechsel)
        /// </summary>
        void OnStringChanged(string newValue)
        {
            // newValue is not used. The whole list is rebuilt from all strings.
            PopulateDropdown();
        }
        
        /// <summary>
        /// Hilfsmethode: Gibt den aktuell gewählten Key zurück (für Backend)
        /// </summary>
        public string GetSelectedKey()
        {
            // Returns "" when the index has no matching entry in valueKeys, for example when
            // valueKeys is shorter than the option list.
            if (_dropdown == null || _dropdown.value < 0 || _dropdown.value >= valueKeys.Count)
            {
                return "";
            }
            return valueKeys[_dropdown.value];
        }
        
        /// <summary>
        /// Hilfsmethode: Gibt den aktuell gewählten lokalisierten Text zurück (für Anzeige)
        /// </summary>
        public string GetSelectedText()
        {
            if (_dropdown == null || _dropdown.value < 0 || _dropdown.value >= _dropdown.options.Count)
            {
                return "";
            }
            return _dropdown.options[_dropdown.value].text;
        }
        
        /// <summary>
        /// Hilfsmethode: Setzt die Auswahl anhand des Keys
        /// </summary>
        public void SetSelectedKey(string key)
        {
            // An unknown key is silently ignored.
            int index = valueKeys.IndexOf(key);
            if (index >= 0 && _dropdown != null)
            {
                _dropdown.value = index;
                _dropdown.RefreshShownValue();
            }
        }
    }
}
