/*
 * Feeds a fixed title and body to the shared description panel while the pointer is over this row
 * and clears the panel when it leaves. The two strings are resolved in a coroutine on enable and
 * again on each locale change, either from a string table through the keys or from the typed-in
 * fallback texts.
 */
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.EventSystems;

namespace BrasaVia.UI
{
    /// <summary>
    /// Meldet sich bei Hover/Focus an SettingsDescriptionPanel.Instance mit festem Titel und Body-Text.
    ///
    /// Texte koennen direkt eingegeben (title/body) oder ueber eine Unity Localization
    /// String Table bezogen werden (localizationTable + titleKey/bodyKey).
    /// </summary>
    public class SettingsRowHoverInfo : MonoBehaviour,
        IPointerEnterHandler,
        IPointerExitHandler
    {
        [Header("Fallback (direkt eingeben)")]
        [TextArea(1, 2)] public string title = "";
        [TextArea(3, 6)] public string body  = "";

        [Header("Localization (optional — überschreibt Fallback)")]
        [Tooltip("Name der String Table")]
        public string tableName = "UI_SETTINGS_INFO";
        [Tooltip("Key für den Titel in der String Table")]
        public string titleKey  = "";
        [Tooltip("Key für den Beschreibungstext in der String Table")]
        public string bodyKey   = "";

        /// <summary>
        /// Stay empty until RefreshStrings finishes, so hovering before the table has loaded passes
        /// empty text to the panel.
        /// </summary>
        private string _resolvedTitle = "";
        private string _resolvedBody  = "";

        // ──────────────── Lifecycle ────────────────

        private void OnEnable()
        {
            LocalizationSettings.SelectedLocaleChanged += OnLocaleChanged;
            StartCoroutine(RefreshStrings());
        }

        private void OnDisable()
        {
            // Unsubscribing here stops locale changes from starting coroutines on a disabled
            // component.
            LocalizationSettings.SelectedLocaleChanged -= OnLocaleChanged;
        }

        private void OnLocaleChanged(UnityEngine.Localization.Locale _)
            => StartCoroutine(RefreshStrings());

        // ──────────────── Localization ────────────────

        private System.Collections.IEnumerator RefreshStrings()
        {
            // Without any key no localization setup is awaited and the fallback texts are used at
            // once.
            if (string.IsNullOrEmpty(titleKey) && string.IsNullOrEmpty(bodyKey))
            {
                _resolvedTitle = title;
                _resolvedBody  = body;
                yield break;
            }

            yield return LocalizationSettings.InitializationOperation;

            var tableOp = LocalizationSettings.StringDatabase.GetTableAsync(tableName);
            yield return tableOp;

            // A table that cannot be found falls back to both typed-in texts.
            if (tableOp.Result == null)
            {
                _resolvedTitle = title;
                _resolvedBody  = body;
                yield break;
            }

            var table      = tableOp.Result;
            _resolvedTitle = GetEntry(table, titleKey, title);
            _resolvedBody  = GetEntry(table, bodyKey,  body);
        }

        /// <summary>
        /// Falls back per key: an empty key, a missing entry or an empty translated value each
        /// return the typed-in text, so one key can be localized while the other is not.
        /// </summary>
        private static string GetEntry(UnityEngine.Localization.Tables.StringTable table, string key, string fallback)
        {
            if (string.IsNullOrEmpty(key)) return fallback;
            var entry = table.GetEntry(key);
            if (entry == null) return fallback;
            string val = entry.LocalizedValue;
            return string.IsNullOrEmpty(val) ? fallback : val;
        }

        // ──────────────── Pointer ────────────────

        public void OnPointerEnter(PointerEventData eventData)
            => SettingsDescriptionPanel.Instance?.SetDescription(_resolvedTitle, _resolvedBody);

        public void OnPointerExit(PointerEventData eventData)
            => SettingsDescriptionPanel.Instance?.Clear();
    }
}
