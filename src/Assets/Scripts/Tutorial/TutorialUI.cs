/*
 * Scene singleton that holds references to the tutorial overlay's canvas, intro panel widgets and
 * faction panel, and forwards Next and Skip clicks to TutorialController. A second instance
 * destroys its own GameObject in Awake, so only the first one survives.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrasaVia.Tutorial
{
    /// <summary>
    /// Zeigt Tutorial-Schritte auf dem Overlay an.
    ///
    /// Inspector-Verkabelung:
    ///   Root Canvas (tutorialCanvas):
    ///     └─ IntroPanel     → introPanel
    ///     └─ FactionPanel   → factionPanel
    ///
    ///   IntroPanel Children:
    ///     StoryTextField    → storyText      (TMP_Text)
    ///     PageIndicatorText → pageIndicator  (TMP_Text, optional)
    ///     NextButton        → nextButton     (Button)
    ///     SkipButton        → skipButton     (Button, optional)
    /// </summary>
    public class TutorialUI : MonoBehaviour
    {
        public static TutorialUI Instance { get; private set; }

        [Header("Root Canvas")]
        [Tooltip("Root Canvas GameObject (Intro + FactionSelect Overlay)")]
        [SerializeField] public GameObject tutorialCanvas;

        [Header("Intro UI")]
        [SerializeField] public GameObject introPanel;
        [SerializeField] public TMP_Text storyText;
        [SerializeField] public TMP_Text pageIndicator;
        [SerializeField] public Button nextButton;
        [SerializeField] public Button skipButton;
        [SerializeField] public CanvasGroup canvasGroup;

        [Header("Faction Select")]
        [SerializeField] public GameObject factionPanel;

        // ----------------------------------------------------------------

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                // Destroying the whole GameObject also removes any other components on the
                // duplicate.
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void OnDestroy()
        {
            // Only the registered instance clears Instance, so a destroyed duplicate cannot null
            // the live one.
            if (Instance == this) Instance = null;
        }

        // ----------------------------------------------------------------
        // Button-Callbacks — im Inspector On-Click-Event zuweisen
        // ----------------------------------------------------------------
        public void OnNextClicked()
            => TutorialController.Instance?.OnNext();

        /// <summary>
        /// Skip goes straight to BeginMission; the null-conditional call does nothing when no
        /// TutorialController exists.
        /// </summary>
        public void OnSkipClicked()
            => TutorialController.Instance?.BeginMission();
    }
}
