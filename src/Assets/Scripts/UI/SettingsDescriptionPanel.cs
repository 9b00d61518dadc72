using UnityEngine;
using TMPro;

namespace BrasaVia.UI
{
    /// <summary>
    /// Hilfe-Bereich des Settings-Menüs: zeigt Titel und Text der Zeile, über der der Zeiger steht
    /// (gesetzt von SettingsRowHoverInfo).
    /// </summary>
    public class SettingsDescriptionPanel : MonoBehaviour
    {
        public static SettingsDescriptionPanel Instance { get; private set; }

        [Header("Texte")]
        [SerializeField] private TMP_Text titleText;
        [SerializeField] private TMP_Text bodyText;

        private void Awake()
        {
            // The last panel to wake becomes the instance.
            Instance = this;
        }

        private void OnDestroy()
        {
            // Clears only its own registration, so destroying an older panel does not unregister a
            // newer one.
            if (Instance == this) Instance = null;
        }

        public void SetDescription(string title, string body)
        {
            if (titleText != null) titleText.text = title;
            if (bodyText != null) bodyText.text = body;
        }

        public void Clear() => SetDescription("", "");
    }
}
