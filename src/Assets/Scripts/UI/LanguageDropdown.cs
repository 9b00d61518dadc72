/*
 * Fills the TMP dropdown with the Localization package's available locales and preselects the one
 * currently in use. When the user picks an entry, it switches the global locale and stores the
 * locale code in PlayerPrefs under "Language". Start first waits for Localization to initialize,
 * then fills the list, then attaches the change listener, and only then sets _isInitialized. A
 * dropdown index always equals the position of that locale in AvailableLocales at fill time, so
 * OnLanguageChanged can use the index directly on that list.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using TMPro;

namespace BrasaVia.UI
{
    /// <summary>
    /// Dynamischer Language Dropdown der automatisch alle verfügbaren Locales lädt.
    /// 
    /// Setup im Inspektor:
    /// 1. Hänge dieses Script an TMP_Dropdown Component
    /// 2. Script füllt Dropdown automatisch mit verfügbaren Sprachen
    /// 
    /// HINWEIS: Unity Localization Package muss installiert sein!
    /// </summary>
    [RequireComponent(typeof(TMP_Dropdown))]
    public class LanguageDropdown : MonoBehaviour
    {
        private TMP_Dropdown _dropdown;
        /// <summary>
        /// Becomes true only at the end of Start, so OnLanguageChanged ignores any value change
        /// that happens before the dropdown is filled and wired.
        /// </summary>
        private bool _isInitialized = false;
        
        void Awake()
        {
            _dropdown = GetComponent<TMP_Dropdown>();
        }
        
        /// <summary>
        /// The listener is attached only after PopulateDropdown, so assigning _dropdown.value while
        /// filling the list cannot start a locale switch.
        /// </summary>
        IEnumerator Start()
        {
            Debug.Log("[LanguageDropdown] Initializing...");
            
            // Warte bis Localization initialisiert ist
            yield return LocalizationSettings.InitializationOperation;
            
            Debug.Log("[LanguageDropdown] Localization ready, populating dropdown");
            
            // Fülle Dropdown mit verfügbaren Locales
            PopulateDropdown();
            
            // Listener auf Änderung
            _dropdown.onValueChanged.AddListener(OnLanguageChanged);
            
            _isInitialized = true;
            Debug.Log("[LanguageDropdown] Initialized successfully");
        }
        
        void PopulateDropdown()
        {
            _dropdown.ClearOptions();
            
            var locales = LocalizationSettings.AvailableLocales.Locales;
            var selectedLocale = LocalizationSettings.SelectedLocale;
            // Stays 0 when the selected locale matches no entry, so the first locale is then shown
            // as selected.
            int selectedIndex = 0;
            
            Debug.Log($"[LanguageDropdown] Found {locales.Count} available locales");
            
            for (int i = 0; i < locales.Count; i++)
            {
                var locale = locales[i];
                string displayName = locale.LocaleName;
                
                // Options are added in list order, so option i stands for locales[i].
                _dropdown.options.Add(new TMP_Dropdown.OptionData(displayName));
                
                Debug.Log($"[LanguageDropdown] Locale {i}: {displayName} ({locale.Identifier.Code})");
                
                // Ermittle aktuell gewählte Sprache
                if (selectedLocale == locale)
                {
                    selectedIndex = i;
                    Debug.Log($"[LanguageDropdown] Current locale: {displayName}");
                }
            }
            
            // Runs before any listener exists, so showing the current locale here does not reapply
            // it or write PlayerPrefs.
            _dropdown.value = selectedIndex;
            _dropdown.RefreshShownValue();
        }
        
        void OnLanguageChanged(int index)
        {
            if (!_isInitialized)
            {
                Debug.Log("[LanguageDropdown] OnLanguageChanged called but not initialized yet");
                return;
            }
            
            // The list is read again at change time, and the index is checked against its current
            // count before it is used.
            var locales = LocalizationSettings.AvailableLocales.Locales;
            
            if (index < 0 || index >= locales.Count)
            {
                Debug.LogError($"[LanguageDropdown] Invalid index: {index} (available: {locales.Count})");
                return;
            }
            
            Debug.Log($"[LanguageDropdown] Language changed to index {index}: {locales[index].LocaleName}");
            
            // Wechsel Sprache über Coroutine (sicherer)
            StartCoroutine(SetLocale(locales[index]));
        }
        
        /// <summary>
        /// Waits on the initialization operation again so that SelectedLocale is assigned only once
        /// Localization is ready.
        /// </summary>
        IEnumerator SetLocale(Locale locale)
        {
            Debug.Log($"[LanguageDropdown] Setting locale to: {locale.LocaleName} ({locale.Identifier.Code})");
            
            // Warte auf Initialisierung
            yield return LocalizationSettings.InitializationOperation;
            
            // Setze neue Sprache
            LocalizationSettings.SelectedLocale = locale;
            
            Debug.Log($"[LanguageDropdown] ✓ Locale set to: {LocalizationSettings.SelectedLocale.LocaleName}");
            
            // Speichere Auswahl
            PlayerPrefs.SetString("Language", locale.Identifier.Code);
            // Save writes the preference to storage immediately instead of waiting for a normal
            // application exit.
            PlayerPrefs.Save();
            
            Debug.Log($"[LanguageDropdown] Saved language preference: {locale.Identifier.Code}");
        }
    }
}
