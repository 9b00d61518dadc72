/*
 * Shows a full-screen loading overlay that is driven only by state changes from GameStateManager.
 * Each state maps to a fill amount, a status line and a bar colour. Loading states fade the canvas
 * in and block clicks, and every other state fades it out. Fading, colour blending and the delayed
 * hide after Ready each run in their own coroutine, and each handle is kept so a newer request can
 * stop the older one. OnEnable subscribes and then replays the current state at once, so the
 * screen is correct even if the state changed before this object woke.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using BrasaVia.Core;

namespace BrasaVia.UI
{
    /// <summary>
    /// Vollbild-Ladebildschirm (1920x1080).
    /// Reagiert NUR auf <see cref="GameStateManager.OnStateChanged"/>.
    ///
    /// Farbsystem (RGB-Übergänge):
    ///   Violett → Blau → Türkis → Mint → Grün
    /// </summary>
    public class LoadingScreenController : MonoBehaviour
    {
        // ═══════════════════════════════════════════════════════════════════
        // UI-REFERENZEN (alle aus dem Prefab)
        // ═══════════════════════════════════════════════════════════════════

        [Header("UI Referenzen")]
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] private Image progressFill;
        [SerializeField] private TMP_Text statusText;
        [SerializeField] private TMP_Text subText;

        /// <summary>
        /// One colour per loading state. GetLoadingConfig picks it and LerpColor blends the bar
        /// towards it.
        /// </summary>
        [Header("Balken-Farben pro Lade-Schritt")]
        [SerializeField] private Color colorBooting          = new Color(0.29f, 0f, 0.51f); // Violett
        [SerializeField] private Color colorAuthenticating   = new Color(0.1f, 0.3f, 0.8f); // Blau
        [SerializeField] private Color colorLoadingSector    = new Color(0f, 0.7f, 0.9f); // Türkis
        [SerializeField] private Color colorSpawning         = new Color(0f, 0.75f, 0.55f); // Grün-Türkis
        [SerializeField] private Color colorInitializing     = new Color(0.2f, 0.8f, 0.2f); // Grün
        [SerializeField] private Color colorReady            = new Color(0.6f, 1f, 0.4f); // Helles Grün

        /// <summary>
        /// All three durations are in real, unscaled seconds, so they keep running when
        /// Time.timeScale is zero. A duration of zero makes the matching fade or blend jump
        /// straight to its end value.
        /// </summary>
        [Header("Timing")]
        [SerializeField] private float fadeDuration = 0.3f;
        [SerializeField] private float colorLerpDuration = 0.4f;
        [SerializeField] private float readyHoldTime = 0.8f;


        /// <summary>
        /// The most recent Awake sets this, and OnDestroy clears it only if it still points at this
        /// object.
        /// </summary>
        public static LoadingScreenController Instance { get; private set; }

        /// <summary>
        /// Handles of the running coroutines. Each is stopped before its replacement starts, so two
        /// fades or two blends never fight over alpha or colour.
        /// </summary>
        private Coroutine _fadeCoroutine;
        private Coroutine _colorCoroutine;
        private Coroutine _hideCoroutine;
        /// <summary>
        /// Tracks the requested visibility, not the current alpha. It flips as soon as Show or Hide
        /// is called, while the fade is still running.
        /// </summary>
        private bool _visible;


        // ═══════════════════════════════════════════════════════════════════
        // LIFECYCLE
        // ═══════════════════════════════════════════════════════════════════

        void Awake()
        {
            Instance = this;

            // Start komplett unsichtbar + kein Klick-Blocker
            canvasGroup.alpha = 0f;
            // An invisible overlay must not swallow clicks meant for the menu underneath.
            canvasGroup.blocksRaycasts = false;
            _visible = false;

            // Balken initial leeren (kommt gleich durch OnStateChanged)
            if (progressFill != null)
            {
                progressFill.fillAmount = 0f;
                progressFill.color = colorBooting;
            }

            // Ladebildschirm ganz oben
            var canvas = GetComponent<Canvas>();
            // Only a Canvas on this same object is raised. A sorting order of 9999 draws it above
            // any canvas with a lower order.
            if (canvas != null)
                canvas.sortingOrder = 9999;
        }

        void OnEnable()
        {
            // Einzige Kopplung: auf GameStateManager abonnieren
            if (GameStateManager.Instance != null)
            {
                GameStateManager.Instance.OnStateChanged += OnStateChanged;

                // Nachzügler-Fix: falls der GSM-State vor OnEnable gesetzt
                // wurde, den aktuellen Zustand selbst anwenden, sonst zeigt
                // der Schirm evtl. nichts.
                var current = GameStateManager.Instance.CurrentState;
                // Passing the current state as both old and new works because OnStateChanged
                // ignores the old state.
                OnStateChanged(current, current);
            }
        }

        void OnDisable()
        {
            if (GameStateManager.Instance != null)
            {
                // Unsubscribing here stops a disabled or destroyed screen from still receiving
                // state events.
                GameStateManager.Instance.OnStateChanged -= OnStateChanged;
            }
        }

        void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }


        // ═══════════════════════════════════════════════════════════════════
        // STATE-HANDLING
        // ═══════════════════════════════════════════════════════════════════

        private void OnStateChanged(
            GameStateManager.GameState oldState,
            GameStateManager.GameState newState)
        {
            // Example: SpawningObjects yields show=true, fill 0.6, "Baue Welt auf..." and the
            // spawning colour. An unlisted state yields show=false and hides the screen.
            var (show, progress, status, color) = GetLoadingConfig(newState);

            if (show)
            {
                // Cancels a pending hide from an earlier Ready, so a new loading state that
                // arrives within the hold time keeps the screen up.
                if (_hideCoroutine != null)
                    StopCoroutine(_hideCoroutine);
                SetProgress(progress, status, color);
                UpdateSubText(newState);

                // Show is skipped while already visible, so a running fade-in is not restarted on
                // every step. On Ready a delayed hide is scheduled, so the full bar stays on
                // screen for readyHoldTime before fading out.
                if (!_visible)
                    Show();

                // Gegen Ende: noch kurz stehen bleiben, damit der volle
                // Balken sichtbar ist, bevor alles ausgeblendet wird.
                if (newState == GameStateManager.GameState.Ready)
                    _hideCoroutine = StartCoroutine(HideAfterDelay(readyHoldTime));
            }
            else
            {
                // Hide restarts the fade-out from the current alpha, even when the screen is
                // already hidden.
                Hide();
            }
        }

        /// <summary>
        /// Alle sichtbaren Schritte sind LADE-Schritte und tragen eine
        /// Farbe. Alle anderen Zustände blenden den Schirm aus.
        /// </summary>
        private (bool show, float progress, string status, Color color) GetLoadingConfig(
            GameStateManager.GameState state)
        {
            // Fill values rise with each step: 0.05, 0.15, 0.30, 0.6, 0.85, and 1 for Ready.
            switch (state)
            {
                case GameStateManager.GameState.BootingCore:
                    return (true,  0.05f,  "Starte Spiel...",        colorBooting);

                case GameStateManager.GameState.Authenticating:
                    return (true,  0.15f,  "Anmeldung läuft...",     colorAuthenticating);

                case GameStateManager.GameState.LoadingSector:
                    return (true,  0.30f,  "Lade Sektor...",         colorLoadingSector);

                case GameStateManager.GameState.SpawningObjects:
                    return (true,  0.6f,   "Baue Welt auf...",       colorSpawning);

                case GameStateManager.GameState.InitializingSystems:
                    return (true,  0.85f,  "Initialisiere Systeme...", colorInitializing);

                case GameStateManager.GameState.Ready:
                    return (true,  1f,     "Bereit!",                colorReady);

                default:
                    // Any state without a case, such as Authenticated or WaitingForLogin, hides
                    // the screen. Its progress, text and colour values are never used.
                    return (false, 0f,     "",                       Color.clear);
            }
        }

        /// <summary>
        /// Zeigt den Sektor-/Welt-Namen im Ladebildschirm (nur während man
        /// WIRKLICH in einen Sektor lädt).
        /// </summary>
        private void UpdateSubText(GameStateManager.GameState state)
        {
            if (subText == null) return;

            // The sector key is shown only during the three steps of entering a sector. It falls
            // back to an empty string when there is no GameStateManager or no key.
            bool loadingSector =
                state == GameStateManager.GameState.LoadingSector ||
                state == GameStateManager.GameState.SpawningObjects ||
                state == GameStateManager.GameState.InitializingSystems;

            // Ausserhalb des Sektor-Ladens leeren, damit der Text zwischen
            // Sektor-Wechseln nie veraltet stehenbleibt.
            subText.text = loadingSector
                ? (GameStateManager.Instance?.CurrentSectorKey ?? "")
                : "";
        }

        /// <summary>
        /// Öffentliche Möglichkeit für andere Skripte, simple Texte einzuspeisen.
        /// </summary>
        public void SetSubText(string text)
        {
            // Text set here lasts only until the next shown state, because UpdateSubText
            // overwrites it every time.
            if (subText != null)
                subText.text = text;
        }



        // ═══════════════════════════════════════════════════════════════════
        // PROGRESS & FARBE
        // ═══════════════════════════════════════════════════════════════════

        public void SetProgress(float normalized, string status, Color? targetColor = null)
        {
            // Out-of-range input is clamped, so 1.3 fills the bar and -0.2 empties it.
            if (progressFill != null)
                progressFill.fillAmount = Mathf.Clamp01(normalized);

            if (statusText != null)
                statusText.text = status;

            // Farbwechsel mit Lerp-Animation falls Farbe angegeben
            if (targetColor.HasValue && progressFill != null)
            {
                // The new blend starts from the bar's present colour, so an interrupted blend
                // carries on smoothly instead of snapping back.
                if (_colorCoroutine != null)
                    StopCoroutine(_colorCoroutine);
                _colorCoroutine = StartCoroutine(LerpColor(progressFill.color, targetColor.Value));
            }
        }

        private IEnumerator LerpColor(Color from, Color to)
        {
            float elapsed = 0f;
            while (elapsed < colorLerpDuration)
            {
                // Unscaled time keeps the blend moving while the game is paused. Example: with a
                // duration of 0.4 s, after 0.1 s the colour is a quarter of the way to the target.
                elapsed += Time.unscaledDeltaTime;
                progressFill.color = Color.Lerp(from, to, elapsed / colorLerpDuration);
                yield return null;
            }
            // The last frame's step may not land exactly on the end, so the exact target is set
            // once the loop finishes.
            progressFill.color = to;
        }


        // ═══════════════════════════════════════════════════════════════════
        // FADE VISIBILITY
        // ═══════════════════════════════════════════════════════════════════

        public void Show()
        {
            _visible = true;
            // Clicks are blocked as soon as showing starts, before the fade-in completes.
            canvasGroup.blocksRaycasts = true;
            Fade(1f);
        }

        public void Hide()
        {
            _visible = false;
            // Clicks pass through immediately, even while the overlay is still fading out.
            canvasGroup.blocksRaycasts = false;
            Fade(0f);
        }

        private void Fade(float target)
        {
            if (_fadeCoroutine != null)
                StopCoroutine(_fadeCoroutine);
            _fadeCoroutine = StartCoroutine(FadeCoroutine(target));
        }

        private IEnumerator FadeCoroutine(float target)
        {
            // Starting from the current alpha lets an interrupting fade continue from where the
            // last one stopped. For example, a hide at alpha 0.5 fades from 0.5 to 0 over the full
            // fadeDuration.
            float start = canvasGroup.alpha;
            float elapsed = 0f;

            while (elapsed < fadeDuration)
            {
                elapsed += Time.unscaledDeltaTime;
                canvasGroup.alpha = Mathf.Lerp(start, target, elapsed / fadeDuration);
                yield return null;
            }
            canvasGroup.alpha = target;
        }

        private IEnumerator HideAfterDelay(float delay)
        {
            // A realtime wait, so the hold after Ready also ends while Time.timeScale is zero.
            yield return new WaitForSecondsRealtime(delay);
            Hide();
        }
    }
}
