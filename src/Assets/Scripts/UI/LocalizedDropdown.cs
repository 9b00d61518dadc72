using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using TMPro;

namespace BrasaVia.UI
{
    /// <summary>
    /// Vereinfachte Version - String Table direkt im Code laden (ohne LocalizedString Components)
    /// Nutzt tableName statt tableReference (funktioniert auch wenn die Reference nicht im Editor gesetzt ist)
    /// </summary>
    [RequireComponent(typeof(TMP_Dropdown))]
    public class LocalizedDropdown : MonoBehaviour
    {
        [Header("Localization Settings")]
        [Tooltip("Name der String Table (z.B. 'UI_Dropdowns')")]
        public string tableName = "UI_Dropdowns";
        
        [Tooltip("Liste der Keys für Dropdown-Optionen (in gewünschter Reihenfolge)")]
        public List<string> optionKeys = new List<string>();
        
        [Header("Fallback (wenn Localization fehlt)")]
        [Tooltip("Fallback-Texte wenn Localization nicht verfügbar ist")]
        public List<string> fallbackTexts = new List<string>();
        
        private TMP_Dropdown _dropdown;
        private bool _isInitialized = false;
        /// <summary>
        /// Stays -1 until the first fill reads the dropdown's value.
        /// </summary>
        private int _selectedValue = -1;
        
        void Awake()
        {
            _dropdown = GetComponent<TMP_Dropdown>();
        }
        
        /// <summary>
        /// The locale event is subscribed and _isInitialized is set only after the first fill. This
        /// way a language switch during loading does not start a second fill.
        /// </summary>
        IEnumerator Start()
        {
            // Warte bis Localization initialisiert ist
            yield return LocalizationSettings.InitializationOperation;
            
            // Lade String Table und fülle Dropdown
            yield return PopulateDropdown();
            
            // Listen für Sprachänderungen
            LocalizationSettings.SelectedLocaleChanged += OnLocaleChanged;
            
            _isInitialized = true;
        }
        
        void OnDestroy()
        {
            // Removing a handler that was never added (Start not finished) has no effect.
            LocalizationSettings.SelectedLocaleChanged -= OnLocaleChanged;
        }
        
        /// <summary>
        /// Füllt das Dropdown mit lokalisierten Optionen
        /// </summary>
        IEnumerator PopulateDropdown()
        {
            if (_dropdown == null)
            {
                Debug.LogError("[LocalizedDropdown] TMP_Dropdown Component fehlt!");
                yield break;
            }
            
            // Aktuell gewählter Wert speichern
            _selectedValue = _dropdown.value;
            
            // Versuche String Table nach Name zu laden
            var tableOp = LocalizationSettings.StringDatabase.GetTableAsync(tableName);
            // Waits for the table load. After this, tableOp.Result is null when no table with this
            // name exists.
            yield return tableOp;
            
            // Leere bestehende Optionen (erst nach dem Laden, sonst füllen überlappende Durchläufe doppelt)
            _dropdown.ClearOptions();
            
            // Fallback wenn Table nicht existiert
            if (tableOp.Result == null)
            {
                Debug.LogWarning($"[LocalizedDropdown] String Table '{tableName}' nicht gefunden! Nutze Fallback.");
                // The fallback adds options without restoring the previous selection.
                UseFallback();
                yield break;
            }
            
            StringTable stringTable = tableOp.Result;
            
            // Lade Strings für alle Keys
            var localizedOptions = new List<TMP_Dropdown.OptionData>();
            
            // Option i always comes from optionKeys[i], so GetSelectedKey can map the dropdown
            // index straight back to a key.
            for (int i = 0; i < optionKeys.Count; i++)
            {
                string key = optionKeys[i];
                var entry = stringTable.GetEntry(key);
                
                if (entry != null)
                {
                    string localizedText = entry.LocalizedValue;
                    localizedOptions.Add(new TMP_Dropdown.OptionData(localizedText));
                }
                else
                {
                    // Fallback für diesen Key
                    string fallbackText = i < fallbackTexts.Count ? fallbackTexts[i] : key;
                    // fallbackTexts is paired with optionKeys by index. With 3 keys and 2
                    // fallbacks, the third key shows its own key text.
                    localizedOptions.Add(new TMP_Dropdown.OptionData(fallbackText));
                    Debug.LogWarning($"[LocalizedDropdown] Key '{key}' nicht in Table '{tableName}' gefunden! Nutze Fallback: '{fallbackText}'");
                }
            }
            
            // Füge alle Optionen hinzu
            _dropdown.AddOptions(localizedOptions);
            
            // Stelle vorherigen Wert wieder her (falls gültig)
            if (_selectedValue < _dropdown.options.Count)
            {
                // The old index is kept only if the new list is long enough. For example, index 4
                // is not restored when there are 3 options.
                _dropdown.value = _selectedValue;
            }
            
            // Aktualisiere Anzeige
            _dropdown.RefreshShownValue();
            
            Debug.Log($"[LocalizedDropdown] Dropdown gefüllt mit {localizedOptions.Count} Optionen aus '{tableName}'");
        }
        
        /// <summary>
        /// Benutzt Fallback-Texte (wenn Localization nicht verfügbar)
        /// </summary>
        void UseFallback()
        {
            if (_dropdown == null) return;
            
            var options = new List<TMP_Dropdown.OptionData>();
            
            // When fallbackTexts is not empty, it alone sets the option count, even if optionKeys
            // is longer.
            if (fallbackTexts.Count > 0)
            {
                foreach (string text in fallbackTexts)
                {
                    options.Add(new TMP_Dropdown.OptionData(text));
                }
            }
            else
            {
                // Letzter Fallback: nutze Keys als Text
                foreach (string key in optionKeys)
                {
                    options.Add(new TMP_Dropdown.OptionData(key));
                }
            }
            
            _dropdown.AddOptions(options);
            _dropdown.RefreshShownValue();
        }
        
        /// <summary>
        /// Wird aufgerufen wenn Sprache wechselt → Neu laden
        /// </summary>
        void OnLocaleChanged(Locale locale)
        {
            // Ignores changes until Start has finished the first fill.
            if (!_isInitialized) return;
            
            // Dropdown mit neuer Sprache neu füllen
            StartCoroutine(PopulateDropdown());
            
            Debug.Log($"[LocalizedDropdown] Dropdown aktualisiert für Sprache: {locale.LocaleName}");
        }
        
        /// <summary>
        /// Hilfsmethode: Gibt den aktuell gewählten Key zurück
        /// </summary>
        public string GetSelectedKey()
        {
            // Bounds check against optionKeys, because the option list can have a different length
            // on the fallback path.
            if (_dropdown == null || _dropdown.value < 0 || _dropdown.value >= optionKeys.Count)
            {
                return "";
            }
            return optionKeys[_dropdown.value];
        }
        
        /// <summary>
        /// Hilfsmethode: Gibt den aktuell gewählten lokalisierten Text zurück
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
            // IndexOf finds the first matching key and returns -1 when the key is absent.
            int index = optionKeys.IndexOf(key);
            if (index >= 0 && _dropdown != null)
            {
                // Setting value raises the dropdown's onValueChanged.
                _dropdown.value = index;
                _dropdown.RefreshShownValue();
            }
            else
            {
                Debug.LogWarning($"[LocalizedDropdown] Key '{key}' nicht in optionKeys gefunden!");
            }
        }
    }
}
