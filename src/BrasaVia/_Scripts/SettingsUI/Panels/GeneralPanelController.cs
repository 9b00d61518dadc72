/*
 * Binds a language dropdown and a tutorial toggle to two PlayerPrefs integers and reports unsaved
 * edits through OnDirtyChanged. Each time the panel is enabled, it loads the stored values into
 * the widgets with dirty tracking suppressed, so only user edits mark the panel dirty. Picking a
 * language switches the live locale at once through a coroutine. Apply writes both values and
 * keeps them as a snapshot in the _restored fields. RestoreDefaults puts the widgets and the
 * locale back to that snapshot without reading PlayerPrefs.
 */
using System.Collections;
using System.Collections.Generic;
using BrasaVia.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization.Settings;

namespace BrasaVia.Settings
{
    /// <summary>
    /// Steuert das "Allgemeines"-Panel.
    /// Enthält: Spieleinstellungen, Sprache.
    /// 
    /// Alle Felder zeigen nach LoadSettings() den aktuell gespeicherten PlayerPrefs-Wert.
    /// Änderungen werden nur über Apply() in PlayerPrefs geschrieben.
    /// </summary>
    public class GeneralPanelController : MonoBehaviour, ISettingsPanel
    {
        // ── ISettingsPanel ────────────────────────────────────────────────────
        public bool HasUnsavedChanges => _isDirty;
        /// <summary>
        /// Raised with true on the first edit after a clean state and with false when a save or
        /// reload clears it. SetDirty and ClearDirty only fire on a state change, so the same value
        /// never comes twice in a row.
        /// </summary>
        public event System.Action<bool> OnDirtyChanged;

        public void Apply() => SaveSettings();
        /// <summary>
        /// Restores the values held in _restoredLanguageIndex and _restoredTutorial, which are the
        /// last loaded or applied ones.
        /// </summary>
        public void RestoreDefaults() => ResetToSaved();

        // ── Sektion: Sprache ──────────────────────────────────────────────────

        [Header("Sprache")]
        public TMP_Dropdown languageDropdown;

        // ── Sektion: Spieleinstellungen ───────────────────────────────────────

        [Header("Spieleinstellungen")]
        public ToggleButtonPair tutorialToggle;

        // ── ISettingsPanel State ──────────────────────────────────────────────

        private bool _isDirty;
        /// <summary>
        /// While true, widget callbacks caused by code-driven assignments neither mark the panel
        /// dirty nor switch the locale.
        /// </summary>
        private bool _suppressDirty;
        /// <summary>
        /// Snapshot written by LoadSettings and SaveSettings and read back by ResetToSaved.
        /// </summary>
        private int  _restoredLanguageIndex;
        private bool _restoredTutorial;

        private void Awake()
        {
            // Wired once in Awake so the listener exists before OnEnable's first LoadSettings
            // assigns the dropdown.
            languageDropdown?.onValueChanged.AddListener(OnLanguageChanged);

            // The tutorial toggle only marks the panel dirty; its value is persisted on Apply.
            if (tutorialToggle != null)
                tutorialToggle.OnValueChanged += _ => SetDirty();
        }

        private void OnEnable() => LoadSettings();

        private void OnLanguageChanged(int index)
        {
            // Returning here means the dropdown assignment in LoadSettings does not start a locale
            // change.
            if (_suppressDirty) return;
            if (LocalizationSettings.AvailableLocales != null)
            {
                var locales = LocalizationSettings.AvailableLocales.Locales;
                // If the index is outside the available locales, for example the dropdown has more
                // entries than locales, no switch happens but the panel is still marked dirty.
                if (index >= 0 && index < locales.Count)
                    StartCoroutine(ApplyLocale(locales[index]));
            }
            SetDirty();
        }

        private IEnumerator ApplyLocale(UnityEngine.Localization.Locale locale)
        {
            // Waits for localization to finish initializing before assigning SelectedLocale.
            yield return LocalizationSettings.InitializationOperation;
            LocalizationSettings.SelectedLocale = locale;
        }

        // ── Laden & Speichern ─────────────────────────────────────────────────

        private void LoadSettings()
        {
            _suppressDirty = true;
            // Stored as a dropdown index, default 0; the same index selects the locale in
            // ResetToSaved.
            _restoredLanguageIndex = PlayerPrefs.GetInt("settings_language", 0);

            if (languageDropdown != null)
                languageDropdown.value = _restoredLanguageIndex;

            // Stored as 0 or 1; an absent key means off.
            _restoredTutorial = PlayerPrefs.GetInt("settings_tutorial", 0) == 1;
            tutorialToggle?.SetValue(_restoredTutorial);

            _suppressDirty = false;
            // Runs after suppression ends, so listeners get false if the panel was dirty before it
            // was re-enabled.
            ClearDirty();
        }

        private void SaveSettings()
        {
            // Without a dropdown, index 0 is stored.
            int lang = languageDropdown?.value ?? 0;
            PlayerPrefs.SetInt("settings_language", lang);
            _restoredLanguageIndex = lang;
            _restoredTutorial = tutorialToggle?.value ?? false;
            PlayerPrefs.SetInt("settings_tutorial", _restoredTutorial ? 1 : 0);
            PlayerPrefs.Save();
            ClearDirty();
        }

        /// <summary>Setzt Felder auf den zuletzt gespeicherten Zustand zurück (kein PlayerPrefs-Zugriff).</summary>
        private void ResetToSaved()
        {
            // Setting the dropdown value notifies OnLanguageChanged, which returns early under
            // suppression. For that reason the locale is reapplied explicitly below.
            _suppressDirty = true;

            if (languageDropdown != null)
            {
                languageDropdown.value = _restoredLanguageIndex;

                if (LocalizationSettings.AvailableLocales != null)
                {
                    var locales = LocalizationSettings.AvailableLocales.Locales;
                    if (_restoredLanguageIndex >= 0 && _restoredLanguageIndex < locales.Count)
                        StartCoroutine(ApplyLocale(locales[_restoredLanguageIndex]));
                }
            }

            tutorialToggle?.SetValue(_restoredTutorial);

            _suppressDirty = false;
            ClearDirty();
        }

        // ── Intern ────────────────────────────────────────────────────────────

        private void SetDirty()
        {
            if (_suppressDirty || _isDirty) return;
            _isDirty = true;
            OnDirtyChanged?.Invoke(true);
        }

        private void ClearDirty()
        {
            if (!_isDirty) return;
            _isDirty = false;
            OnDirtyChanged?.Invoke(false);
        }
    }
}
