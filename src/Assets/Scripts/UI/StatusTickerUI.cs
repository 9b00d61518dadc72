/*
 * Queues messages and scrolls them one at a time from right to left across a text element, tinted
 * by category, through a scene-wide singleton. ShowEvent enqueues a message and stamps the
 * activity time. Update starts ScrollNext whenever nothing is scrolling and the queue has entries,
 * and otherwise starts FadeOut once inactivityFadeDelay seconds have passed since the last event
 * or finished scroll. FadeOut clears the text and zeroes the timestamp, so no further fade starts
 * until a new event arrives. All timing uses unscaled time, so the ticker keeps moving while
 * Time.timeScale is zero.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;

namespace BrasaVia.UI
{
    public class StatusTickerUI : MonoBehaviour
    {
        /// <summary>
        /// Awake assigns the first instance, and later duplicates destroy their own GameObject.
        /// OnDestroy clears this only while it still points to the destroyed instance.
        /// </summary>
        public static StatusTickerUI Instance { get; private set; }

        [Header("UI References")]
        [Tooltip("Text-Komponente für den scrollenden Ticker")]
        public TextMeshProUGUI tickerText;
        [Tooltip("Hintergrund-Panel (optional, für Fade)")]
        public CanvasGroup canvasGroup;

        [Header("Scroll-Einstellungen")]
        [Tooltip("Geschwindigkeit in Pixel/Sekunde für den Scroll nach links")]
        public float scrollSpeed = 80f;
        [Tooltip("Startposition X (rechter Rand, z.B. 1920)")]
        public float startX = 1920f;
        [Tooltip("Endposition X (linker Rand, z.B. -400 bei langem Text)")]
        public float endX = -400f;

        [Header("Fade-Einstellungen")]
        [Tooltip("Sekunden ohne neue Events bis Fade-out beginnt")]
        public float inactivityFadeDelay = 6f;
        [Tooltip("Dauer des Fade-out in Sekunden")]
        public float fadeDuration = 1.5f;

        [Header("Farben nach Kategorie")]
        public Color colorDefault = new Color(0.9f, 0.9f, 0.9f);
        public Color colorPvP = new Color(1f, 0.3f, 0.3f);
        public Color colorMining = new Color(1f, 0.85f, 0.2f);
        public Color colorOutpost = new Color(0.4f, 0.8f, 1f);
        public Color colorSystem = new Color(0.6f, 1f, 0.6f);

        public enum EventCategory
        {
            Default,
            PvP,
            Mining,
            Outpost,
            System
        }

        /// <summary>
        /// Pending messages in arrival order; ScrollNext removes one entry per scroll.
        /// </summary>
        private readonly Queue<(string message, EventCategory category)> _queue = 
            new Queue<(string, EventCategory)>();
        /// <summary>
        /// True from the start of ScrollNext until the text has left the left edge; it blocks both
        /// a new scroll and the fade-out.
        /// </summary>
        private bool _isScrolling = false;
        /// <summary>
        /// Zero means no fade is pending, because Update only considers fading while this is
        /// positive.
        /// </summary>
        private float _lastEventTime = 0f;
        private bool _isFadingOut = false;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void Start()
        {
            SetAlpha(0f);
            if (tickerText != null)
                tickerText.text = "";
        }

        private void Update()
        {
            // Wenn nichts scrollt und etwas in der Queue ist → nächstes Event starten
            if (!_isScrolling && _queue.Count > 0)
            {
                // ScrollNext runs synchronously up to its first yield, so _isScrolling is already
                // true before the next frame and the same message cannot start twice.
                StartCoroutine(ScrollNext());
                return;
            }

            // Fade-out wenn inaktiv
            if (!_isScrolling && !_isFadingOut && _lastEventTime > 0f 
                && Time.unscaledTime - _lastEventTime > inactivityFadeDelay)
            {
                // FadeOut sets _isFadingOut before its first yield, which keeps later frames from
                // starting a second fade. Example: with a delay of 6, a scroll ending at t=10
                // starts fading on the first frame after t=16.
                StartCoroutine(FadeOut());
            }
        }

        private void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }

        /// <summary>
        /// Fügt ein neues Event zum Ticker hinzu.
        /// </summary>
        public void ShowEvent(string message, EventCategory category = EventCategory.Default)
        {
            // Null, empty or whitespace-only messages are dropped and do not reset the inactivity
            // timer.
            if (string.IsNullOrWhiteSpace(message)) return;
            _queue.Enqueue((message, category));
            _lastEventTime = Time.unscaledTime;

            // Falls gerade gefadet wird → wieder anzeigen
            if (_isFadingOut)
            {
                // Cancels the running fade. Resetting both flags and the alpha lets Update start
                // the new message next frame on a fully visible ticker.
                StopAllCoroutines();
                _isFadingOut = false;
                _isScrolling = false;
                SetAlpha(1f);
            }
        }

        /// <summary>
        /// Convenience-Methoden für häufige Event-Typen
        /// </summary>
        public void ShowPvPEvent(string message) => ShowEvent(message, EventCategory.PvP);
        public void ShowMiningEvent(string message) => ShowEvent(message, EventCategory.Mining);
        public void ShowOutpostEvent(string message) => ShowEvent(message, EventCategory.Outpost);
        public void ShowSystemEvent(string message) => ShowEvent(message, EventCategory.System);

        private IEnumerator ScrollNext()
        {
            _isScrolling = true;

            // Update only starts this coroutine when the queue holds at least one entry.
            var (message, category) = _queue.Dequeue();
            tickerText.text = message;
            tickerText.color = GetCategoryColor(category);

            // Sichtbar machen falls ausgeblendet
            if (canvasGroup != null && canvasGroup.alpha < 0.9f)
            {
                // Below 0.9 alpha, the 0.3 s fade-in finishes before scrolling begins; otherwise
                // the alpha snaps straight to 1.
                yield return StartCoroutine(FadeIn());
            }
            else
            {
                SetAlpha(1f);
            }

            RectTransform rt = tickerText.rectTransform;
            Vector2 pos = rt.anchoredPosition;
            pos.x = startX;
            rt.anchoredPosition = pos;

            // Scroll bis links raus
            float targetX = endX - tickerText.preferredWidth; // Gesamte Textbreite links raus
            while (pos.x > targetX)
            {
                // Example: at 80 px/s and 60 fps, each frame moves about 1.33 px.
                pos.x -= scrollSpeed * Time.unscaledDeltaTime;
                rt.anchoredPosition = pos;
                yield return null;
            }

            _isScrolling = false;
            // Restamping here makes the inactivity delay count from the end of the scroll rather
            // than from when the event arrived.
            _lastEventTime = Time.unscaledTime;
        }

        private IEnumerator FadeIn()
        {
            float elapsed = 0f;
            // Starting from the current alpha keeps a partly visible panel from jumping.
            float startAlpha = canvasGroup != null ? canvasGroup.alpha : 0f;
            while (elapsed < 0.3f)
            {
                elapsed += Time.unscaledDeltaTime;
                SetAlpha(Mathf.Lerp(startAlpha, 1f, elapsed / 0.3f));
                yield return null;
            }
            SetAlpha(1f);
        }

        private IEnumerator FadeOut()
        {
            _isFadingOut = true;
            float elapsed = 0f;
            while (elapsed < fadeDuration)
            {
                elapsed += Time.unscaledDeltaTime;
                SetAlpha(Mathf.Lerp(1f, 0f, elapsed / fadeDuration));
                yield return null;
            }
            SetAlpha(0f);
            _isFadingOut = false;
            // Zeroing the timestamp stops Update from starting another fade while the ticker is
            // idle.
            _lastEventTime = 0f;
            if (tickerText != null)
                tickerText.text = "";
        }

        private void SetAlpha(float alpha)
        {
            if (canvasGroup != null)
                canvasGroup.alpha = alpha;
        }

        /// <summary>
        /// Default, and any value without a case, falls back to colorDefault.
        /// </summary>
        private Color GetCategoryColor(EventCategory category)
        {
            switch (category)
            {
                case EventCategory.PvP: return colorPvP;
                case EventCategory.Mining: return colorMining;
                case EventCategory.Outpost: return colorOutpost;
                case EventCategory.System: return colorSystem;
                default: return colorDefault;
            }
        }
    }
}
