/*
 * Dims the screen with a fading overlay, frames one registered UI element with an outline and
 * shows a tooltip, for tutorial steps that point at parts of the HUD. Elements are found by string
 * key in a dictionary filled from the Inspector list in Awake or later through Register. Highlight
 * and ClearHighlight share one fade coroutine: starting a new fade stops the running one, so the
 * latest call decides the final overlay state and whether the frame and tooltip get hidden.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;

namespace BrasaVia.Tutorial
{
    /// <summary>
    /// Zeigt ein dunkles Overlay mit einem hell beleuchteten Bereich
    /// um ein bestimmtes UI-GameObject + optionaler Tooltip-Text.
    ///
    /// Aufbau in der Szene (unter dem tutorialCanvas):
    ///
    ///   TutorialUIHighlighter  (dieses Script)
    ///   ├─ DimOverlay          → CanvasGroup + Image (schwarz, Raycast Target AN)
    ///   ├─ HighlightFrame      → RectTransform + Outline-Component
    ///   └─ TooltipPanel        → GameObject (versteckt)
    ///        └─ TooltipText    → TMP_Text
    /// </summary>
    public class TutorialUIHighlighter : MonoBehaviour
    {
        /// <summary>
        /// Each instance assigns itself in Awake, so the last one to wake is the one returned here.
        /// </summary>
        public static TutorialUIHighlighter Instance { get; private set; }

        [Header("Overlay")]
        [SerializeField] private CanvasGroup dimOverlay;
        [SerializeField] private RectTransform highlightFrame;
        [SerializeField] private GameObject tooltipPanel;
        [SerializeField] private TMP_Text tooltipText;

        [Header("Animation")]
        [SerializeField] private float fadeDuration = 0.25f;

        [Header("UI-Element Registrierungen")]
        [Tooltip("Key (z.B. 'health_bar') → RectTransform des UI-Elements das hervorgehoben werden soll")]
        [SerializeField] private List<UIElementEntry> registeredElements = new();

        /// <summary>
        /// A later Inspector entry or Register call with the same key replaces the earlier target.
        /// </summary>
        private Dictionary<string, RectTransform> _lookup = new();
        private Coroutine _fadeCoroutine;

        private void Awake()
        {
            Instance = this;

            // Registrierungsliste in Dictionary umwandeln
            foreach (var entry in registeredElements)
            {
                // Entries with an empty key or no target are skipped.
                if (!string.IsNullOrEmpty(entry.key) && entry.target != null)
                    _lookup[entry.key] = entry.target;
            }

            // Initialzustand: Overlay komplett unsichtbar + inaktiv
            if (dimOverlay != null)
            {
                // Starting at alpha 0 with raycasts off keeps the hidden overlay from swallowing
                // clicks meant for the UI below.
                dimOverlay.alpha          = 0f;
                dimOverlay.interactable   = false;
                dimOverlay.blocksRaycasts = false;
            }

            if (highlightFrame != null) highlightFrame.gameObject.SetActive(false);
            if (tooltipPanel   != null) tooltipPanel.SetActive(false);
        }

        // ----------------------------------------------------------------
        // Öffentliche API
        // ----------------------------------------------------------------

        /// <summary>
        /// Zeigt ein Highlight um das UI-Element mit dem gegebenen Key.
        /// </summary>
        public void Highlight(string uiKey, string text)
        {
            if (tooltipText != null) tooltipText.text = text;

            // An empty or unregistered key still shows the tooltip and dims the screen, but hides
            // the frame.
            if (!string.IsNullOrEmpty(uiKey) && _lookup.TryGetValue(uiKey, out var rect))
            {
                highlightFrame.gameObject.SetActive(true);
                // The frame takes the element's world position and its sizeDelta plus 16 on each
                // axis, e.g. a 200×40 element gets a 216×56 frame, 8 units larger on each side
                // when both are centred.
                highlightFrame.position  = rect.position;
                highlightFrame.sizeDelta = rect.sizeDelta + new Vector2(16f, 16f);
            }
            else
            {
                // Unbekannter Key → Text trotzdem zeigen, Rahmen verstecken
                if (highlightFrame != null) highlightFrame.gameObject.SetActive(false);
            }

            if (tooltipPanel != null) tooltipPanel.SetActive(true);
            // Fades to alpha 0.55, starting from whatever alpha the overlay has now.
            FadeOverlay(0.55f);
        }

        /// <summary>Versteckt Rahmen + Tooltip + blendet das Overlay wieder aus.</summary>
        public void ClearHighlight()
        {
            // Frame and tooltip are hidden only once the fade-out finishes; if Highlight starts a
            // new fade first, this callback is dropped with the stopped coroutine and the new
            // highlight stays visible.
            FadeOverlay(0f, onComplete: () =>
            {
                if (highlightFrame != null) highlightFrame.gameObject.SetActive(false);
                if (tooltipPanel   != null) tooltipPanel.SetActive(false);
            });
        }

        /// <summary>Registriert ein RectTransform zur Laufzeit unter dem gegebenen Key.</summary>
        public void Register(string key, RectTransform target)
            => _lookup[key] = target;

        // ----------------------------------------------------------------
        // Fade-Coroutine
        // ----------------------------------------------------------------
        private void FadeOverlay(float target, System.Action onComplete = null)
        {
            // Stopping the running fade keeps two coroutines from writing alpha at once and
            // discards its pending onComplete.
            if (_fadeCoroutine != null) StopCoroutine(_fadeCoroutine);
            _fadeCoroutine = StartCoroutine(FadeCoroutine(target, onComplete));
        }

        private System.Collections.IEnumerator FadeCoroutine(float target, System.Action onComplete)
        {
            // Without a dim overlay the coroutine ends at once and onComplete is not called, so
            // ClearHighlight then leaves the frame and tooltip shown.
            if (dimOverlay == null) yield break;

            if (target > 0f)
            {
                // Raycasts are blocked from the start of a fade-in, so clicks behind the overlay
                // stop even while it is still nearly transparent.
                dimOverlay.interactable   = true;
                dimOverlay.blocksRaycasts = true;
            }

            // Lerping from the current alpha lets an interrupted fade carry on from where it
            // stopped.
            float start   = dimOverlay.alpha;
            float elapsed = 0f;

            while (elapsed < fadeDuration)
            {
                // Unscaled time keeps the fade running when Time.timeScale is 0; e.g. fading 0 to
                // 0.55 over 0.25 s gives alpha 0.22 after 0.1 s.
                elapsed              += Time.unscaledDeltaTime;
                dimOverlay.alpha      = Mathf.Lerp(start, target, elapsed / fadeDuration);
                yield return null;
            }

            // Lerp clamps t at 1, and this assignment sets the exact target even when fadeDuration
            // is 0 and the loop never runs.
            dimOverlay.alpha = target;

            if (target <= 0f)
            {
                // Input passes through again only once the overlay is fully transparent.
                dimOverlay.interactable   = false;
                dimOverlay.blocksRaycasts = false;
            }

            onComplete?.Invoke();
        }

        // ----------------------------------------------------------------
        // Inspector-Helper Klasse
        // ----------------------------------------------------------------

        [System.Serializable]
        public class UIElementEntry
        {
            /// <summary>
            /// Key and target pair kept as a serializable class because the Inspector cannot show a
            /// Dictionary; Awake copies these into _lookup.
            /// </summary>
            public RectTransform target;
            public string key = "";
        }
    }
}
