using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BrasaVia.UI
{
    /// <summary>
    /// Scrollt im SettingsModal-ScrollView zu einer bestimmten Section.
    /// Wird von den SubBar-Buttons via OnClick aufgerufen.
    /// </summary>
    public class ScrollToSection : MonoBehaviour
    {
        [Header("Sections")]
        [Tooltip("Liste der Section-GameObjects (z.B. SectionHeader_General, SectionHeader_Graphics...)")]
        public List<RectTransform> sections = new();

        [Header("ScrollView")]
        [Tooltip("Die ScrollRect-Komponente")]
        public ScrollRect scrollRect;

        [Header("Navigation Buttons")]
        [Tooltip("Buttons für die SubBar (Reihenfolge muss mit Sections übereinstimmen)")]
        public List<Button> navButtons = new();

        [Header("Animation")]
        [Tooltip("Scroll-Geschwindigkeit (Sekunden)")]
        public float scrollDuration = 0.3f;

        private Coroutine _scrollCoroutine;

        private void Start()
        {
            if (scrollRect == null)
            {
                Debug.LogError("[ScrollToSection] ScrollRect nicht zugewiesen!", this);
                // Returns before any listener is added, so the nav buttons do nothing when
                // scrollRect is missing.
                return;
            }

            // Button-Listeners registrieren
            for (int i = 0; i < navButtons.Count; i++)
            {
                // Copy of the loop variable: a for-loop shares one `i`, so without this every
                // listener would call ScrollTo(navButtons.Count).
                int index = i; // Closure-Capture
                if (navButtons[i] != null)
                {
                    navButtons[i].onClick.AddListener(() => ScrollTo(index));
                }
            }
        }

        /// <summary>
        /// Scrollt zur Section mit dem angegebenen Index
        /// </summary>
        public void ScrollTo(int sectionIndex)
        {
            // Checked against sections, not navButtons. A button whose index has no section only
            // logs this warning.
            if (sectionIndex < 0 || sectionIndex >= sections.Count)
            {
                Debug.LogWarning($"[ScrollToSection] Ungültiger Index: {sectionIndex}");
                return;
            }

            if (scrollRect == null || scrollRect.content == null) return;

            RectTransform target = sections[sectionIndex];
            if (target == null)
            {
                Debug.LogWarning($"[ScrollToSection] Section {sectionIndex} ist null!");
                return;
            }

            // Laufende Animation stoppen
            if (_scrollCoroutine != null)
                StopCoroutine(_scrollCoroutine);

            // The previous coroutine is stopped first so two animations never write
            // anchoredPosition in the same frame.
            _scrollCoroutine = StartCoroutine(SmoothScrollTo(target));
        }

        /// <summary>
        /// Scrollt direkt (ohne Animation) zur Section
        /// </summary>
        public void ScrollToImmediate(int sectionIndex)
        {
            if (sectionIndex < 0 || sectionIndex >= sections.Count || scrollRect == null) return;

            RectTransform target = sections[sectionIndex];
            if (target == null) return;

            Canvas.ForceUpdateCanvases();
            scrollRect.content.anchoredPosition = CalculateTargetPosition(target);
        }

        // ──────────────── Smooth Scrolling ────────────────

        private IEnumerator SmoothScrollTo(RectTransform target)
        {
            // Forces layout first so target.position and content.rect reflect the current layout
            // before they are read.
            Canvas.ForceUpdateCanvases();

            Vector2 startPos = scrollRect.content.anchoredPosition;
            Vector2 targetPos = CalculateTargetPosition(target);

            float elapsed = 0f;
            // With scrollDuration at 0 or below the loop is skipped and the content jumps straight
            // to targetPos.
            while (elapsed < scrollDuration)
            {
                elapsed += Time.deltaTime;
                // Clamped so a long last frame cannot push t past 1. After the ease below, t = 0.5
                // becomes 1 - 0.5^3 = 0.875.
                float t = Mathf.Clamp01(elapsed / scrollDuration);

                // Ease-Out: 1 - (1-t)^3 für weichen Abschluss
                t = 1f - Mathf.Pow(1f - t, 3f);

                scrollRect.content.anchoredPosition = Vector2.Lerp(startPos, targetPos, t);
                yield return null;
            }

            // Sicherstellen dass Endposition exakt ist
            scrollRect.content.anchoredPosition = targetPos;
            // Cleared so a later ScrollTo does not try to stop a coroutine that has already
            // finished.
            _scrollCoroutine = null;
        }

        /// <summary>
        /// Berechnet den Ziel-Offset für die Section im Content
        /// </summary>
        private Vector2 CalculateTargetPosition(RectTransform target)
        {
            RectTransform content = scrollRect.content;

            // Position der Section relativ zum Content-Parent
            Vector2 sectionPos = content.InverseTransformPoint(target.position);

            // Viewport-Höhe (sichtbarer Bereich)
            float viewportHeight = scrollRect.viewport.rect.height;

            // Ziel: Section-Top am oberen Rand des Viewports
            // anchoredPosition.y muss so gesetzt werden dass die Section sichtbar ist
            float targetY = -sectionPos.y;

            // Clamp: Nicht über den Content-Bereich hinaus scrollen
            float contentHeight = content.rect.height;
            float maxScroll = contentHeight - viewportHeight;
            // Example: content 1000 high and viewport 400 high allow 0..600. Content shorter than
            // the viewport allows only 0.
            targetY = Mathf.Clamp(targetY, 0f, Mathf.Max(0f, maxScroll));

            // x is kept so horizontal scrolling is left untouched.
            return new Vector2(content.anchoredPosition.x, targetY);
        }
    }
}
