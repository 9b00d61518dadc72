using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace BrasaVia.Dialogue
{
    /// <summary>
    /// Dialogue panel with typewriter effect, portrait display, and
    /// skip/next input handling.
    /// </summary>
    public class DialoguePanel : MonoBehaviour
    {
        [Header("UI References")]
        public GameObject panelRoot;
        public Image portraitImage;
        public TextMeshProUGUI speakerNameText;
        public TextMeshProUGUI bodyText;
        public Button nextButton;
        public Button skipButton;
        public TextMeshProUGUI nextButtonLabel;
        public TextMeshProUGUI skipButtonLabel;

        [Header("Typewriter")]
        [Range(10f, 200f)]
        public float charsPerSecond = 40f;

        /// <summary>
        /// Instance set on Awake so other components can find the panel at runtime.
        /// </summary>
        public static DialoguePanel Instance { get; private set; }

        private bool _typewriterDone;
        private bool _typewriterSkip;
        private bool _advanceRequested;
        private bool _skipAllRequested;

        /// <summary>Fires when the player clicks "Next" (weiter).</summary>
        public event Action OnNextClicked;
        /// <summary>Fires when the player clicks "Skip" (dialog überspringen).</summary>
        public event Action OnSkipClicked;

        void Awake()
        {
            // The last panel to run Awake becomes Instance. There is no duplicate check.
            Instance = this;
            // Stays hidden until ShowNode is called.
            panelRoot?.SetActive(false);
        }

        void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }

        void Start()
        {
            nextButton?.onClick.AddListener(OnNext);
            skipButton?.onClick.AddListener(OnSkip);
        }

        /// <summary>
        /// Displays a single dialogue node.
        /// </summary>
        public IEnumerator ShowNode(DialogueNode node)
        {
            // Resets the per-node flags only. _skipAllRequested is kept, so a skip-all covers the
            // rest of the dialogue until ResetSkip is called.
            _advanceRequested = false;
            _typewriterDone   = false;
            _typewriterSkip   = false;

            panelRoot?.SetActive(true);

            // Portrait
            if (portraitImage != null)
            {
                var hasPortrait = !string.IsNullOrEmpty(node.speaker_portrait);
                // Without a portrait key the image is hidden. A key whose sprite is not found
                // under Resources/Portraits keeps the previous sprite.
                portraitImage.gameObject.SetActive(hasPortrait);
                if (hasPortrait)
                {
                    var sprite = Resources.Load<Sprite>("Portraits/" + node.speaker_portrait);
                    if (sprite != null) portraitImage.sprite = sprite;
                }
            }

            // Speaker name
            if (speakerNameText != null)
            {
                speakerNameText.gameObject.SetActive(!string.IsNullOrEmpty(node.speaker_name));
                speakerNameText.text = node.speaker_name;
            }

            // default labels
            if (nextButtonLabel != null)
                nextButtonLabel.text = string.IsNullOrEmpty(node.player_response) ? "Weiter" : node.player_response;
            if (skipButtonLabel != null)
                skipButtonLabel.text = "Überspringen";

            // Typewriter body
            yield return TypewriterRoutine(node.text);

            // Wait until player clicks next or skip‑all
            yield return new WaitUntil(() => _advanceRequested || _skipAllRequested);
        }

        /// <summary>
        /// Hide the panel immediately (used when skipping all dialogue).
        /// </summary>
        public void Hide()
        {
            // StopAllCoroutines only stops coroutines started on this component, so the skip flag
            // is set as well to end typing that runs elsewhere.
            _typewriterSkip = true;
            StopAllCoroutines();
            panelRoot?.SetActive(false);
        }

        /// <summary>
        /// True when the player triggered a skip‑all.
        /// </summary>
        public bool SkipAllRequested => _skipAllRequested;

        /// <summary>
        /// Resets skip‑all flag for the next dialogue.
        /// </summary>
        public void ResetSkip()
        {
            _skipAllRequested = false;
        }

        // ---------- Button handlers ----------

        private void OnNext()
        {
            // A click during typing only completes the text; a second click then advances.
            if (!_typewriterDone)
            {
                _typewriterSkip = true;
                return;
            }
            _advanceRequested = true;
            OnNextClicked?.Invoke();
        }

        private void OnSkip()
        {
            _skipAllRequested = true;
            // Also requests advance, so a ShowNode waiting for input returns at once.
            _advanceRequested = true;
            _typewriterSkip   = true; // nicht erst zu Ende tippen
            OnSkipClicked?.Invoke();
        }

        // ---------- Typewriter ----------

        private IEnumerator TypewriterRoutine(string fullText)
        {
            // Without a body text the node counts as fully typed at once and only waits for input.
            if (bodyText == null) { _typewriterDone = true; yield break; }

            bodyText.text            = fullText;
            bodyText.maxVisibleCharacters = 0;

            // Float accumulator that keeps fractions between frames. At 40 chars/s and 60 fps,
            // each frame adds about 0.67, so a character appears roughly every second frame.
            float charsRevealed = 0;
            int total = fullText.Length;

            while (bodyText.maxVisibleCharacters < total && !_typewriterSkip)
            {
                charsRevealed += charsPerSecond * Time.unscaledDeltaTime;
                bodyText.maxVisibleCharacters = Mathf.Min((int)charsRevealed, total);
                yield return null;
            }

            // Also reached after a skip, so the full text is shown whichever way the loop ends.
            bodyText.maxVisibleCharacters = total; // ensure final state
            _typewriterDone = true;
        }
    }
}
