using TMPro;
using UnityEngine;
using UnityEngine.UIElements;
using BrasaVia.Core;

namespace BrasaVia.UI
{
    /// <summary>
    /// Zeigt die aktuelle Spiel-Version an.
    /// 
    /// USAGE OPTION 1 (Canvas UI):
    /// 1. TextMeshProUGUI im Canvas erstellen (z.B. unten rechts)
    /// 2. Dieses Script an einem beliebigen GameObject anhängen (z.B. "VersionManager")
    /// 3. VersionText zuweisen
    /// 4. Play → Version wird automatisch angezeigt
    /// 
    /// USAGE OPTION 2 (UI Toolkit):
    /// 1. Label in UIDocument erstellen mit name="VersionLabel"
    /// 2. Dieses Script an einem beliebigen GameObject anhängen
    /// 3. Play → Version wird automatisch gesetzt
    /// 
    /// USAGE OPTION 3 (Code):
    /// string version = VersionDisplay.GetFullVersionString();
    /// </summary>
    public class VersionDisplay : MonoBehaviour
    {
        [Header("Canvas UI (optional)")]
        [SerializeField] private TMP_Text versionText;

        [Header("Format")]
        [SerializeField] private string prefix = "v";
        [SerializeField] private bool showBuildDate = true;

        void Start()
        {
            UpdateVersionDisplay();
        }

        /// <summary>
        /// Aktualisiert die Anzeige bei Inspector-Änderungen während des Play Mode.
        /// </summary>
        void OnValidate()
        {
            // Wird im Editor aufgerufen wenn Inspector-Werte sich ändern
            if (Application.isPlaying)
            {
                UpdateVersionDisplay();
            }
        }

        /// <summary>
        /// Aktualisiert alle Version-Displays (Canvas UI + UI Toolkit).
        /// </summary>
        private void UpdateVersionDisplay()
        {
            string versionString = GetVersionString();

            // Canvas UI (TMP)
            if (versionText != null)
            {
                // Rich text is required because GetVersionString may append color tags for BETA or
                // ALPHA.
                versionText.richText = true;
                versionText.text = versionString;
            }
            else
            {
                // UI Toolkit (UIDocument)
                var uiDocument = GetComponent<UIDocument>();
                if (uiDocument != null)
                {
                    var label = uiDocument.rootVisualElement.Q<Label>("VersionLabel");
                    if (label != null)
                    {
                        label.text = versionString;
                    }
                    else
                    {
                        Debug.LogWarning("[VersionDisplay] UI Toolkit: Kein Label mit name='VersionLabel' gefunden!");
                    }
                }
            }

            Debug.Log($"[VersionDisplay] {versionString}");
        }

        /// <summary>
        /// Gibt den Version-String zurück (Channel-aware).
        /// </summary>
        private string GetVersionString()
        {
            string ver = prefix + ChannelInfo.Version;

            if (showBuildDate)
            {
                // Build-Datum aus dem letzten Schreibzeitpunkt des Datenordners
                var buildDate = System.IO.File.GetLastWriteTime(Application.dataPath);
                ver += $" ({buildDate:dd.MM.yyyy HH:mm})";
            }

            // Channel-Label anhängen
            if (ChannelInfo.IsBeta)
            {
                ver += " <color=#FFB300>[BETA]</color>";
            }
            else if (ChannelInfo.IsAlpha)
            {
                ver += " <color=#FF4444>[ALPHA]</color>";
            }

            return ver;
        }

        /// <summary>
        /// Statische Methode zum Abrufen der Version (ohne Script-Anhängung).
        /// </summary>
        public static string GetVersion()
        {
            // Reads Application.version, not ChannelInfo.Version as the instance display does.
            return Application.version;
        }

        /// <summary>
        /// Statische Methode mit Prefix.
        /// </summary>
        public static string GetFullVersionString()
        {
            // Always uses "v" and ignores the serialized prefix, the channel label and the build
            // date.
            return $"v{Application.version}";
        }
    }
}
