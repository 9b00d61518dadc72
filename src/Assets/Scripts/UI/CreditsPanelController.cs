/*
 * Runs the credits panel: each time it is enabled it hooks the close button and the scroll
 * listener, fills an empty text with a built-in placeholder, jumps to the top and, if enabled,
 * starts a coroutine that waits and then lowers the normalized vertical position every frame until
 * the bottom. Manual scrolling is detected by comparing each value the ScrollRect reports with the
 * last position the coroutine wrote. A mismatch clears _isAutoScrolling, which the coroutine
 * checks on its next frame before exiting. Disabling removes the listeners and stops the
 * coroutine, so every enable starts a fresh run.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace BrasaVia.UI
{
    /// <summary>
    /// Credits-Panel Controller
    /// Auto-Scrolling, Close-Button
    /// </summary>
    public class CreditsPanelController : MonoBehaviour
    {
        #region Inspector Fields

        /// <summary>
        /// Optional; when unassigned, the close button deactivates this GameObject instead of
        /// switching menus.
        /// </summary>
        [Header("References")]
        [Tooltip("Referenz zum Main Menu Controller")]
        [SerializeField] private MainMenuController mainMenuController;

        /// <summary>
        /// Without a ScrollRect, no scroll listener is added, the reset is skipped and the
        /// coroutine quits right after its delay.
        /// </summary>
        [Header("UI Elements")]
        [SerializeField] private ScrollRect creditsScrollRect;
        [SerializeField] private TextMeshProUGUI creditsText;
        [SerializeField] private Button closeButton;

        [Header("Auto-Scroll Settings")]
        [Tooltip("Wartezeit bevor Auto-Scroll startet (Sekunden)")]
        [SerializeField] private float scrollDelay = 3f;
        [Tooltip("Scroll-Geschwindigkeit (0.0 = langsam, 1.0 = schnell)")]
        [SerializeField] private float scrollSpeed = 0.05f;
        [Tooltip("Wenn true, scrollt automatisch. Wenn false, nur manuelles Scrollen")]
        [SerializeField] private bool enableAutoScroll = true;

        #endregion

        #region Private Fields

        /// <summary>
        /// Kept so StopAutoScroll can end exactly this run; null when no run is active.
        /// </summary>
        private Coroutine _autoScrollCoroutine;
        /// <summary>
        /// True only inside the scroll loop; it also serves as the stop signal, since
        /// OnManualScroll clears it and the loop exits when it sees false.
        /// </summary>
        private bool _isAutoScrolling;
        /// <summary>
        /// The position the coroutine itself last set, used by OnManualScroll to tell its own
        /// movement from user input.
        /// </summary>
        private float _lastAutoScrollPosition;

        #endregion

        #region Unity Lifecycle

        /// <summary>
        /// The flag is cleared in ResetScrollState before the jump to the top, so the value-change
        /// event from that jump is ignored by OnManualScroll.
        /// </summary>
        private void OnEnable()
        {
            RegisterButtonEvents();
            RegisterScrollEvents();
            InitializeCreditsText();
            ResetScrollState();

            // Auto-Scroll starten nach Verzögerung
            if (enableAutoScroll)
            {
                StartAutoScroll();
            }
        }

        private void OnDisable()
        {
            UnregisterButtonEvents();
            UnregisterScrollEvents();
            // Needed even though deactivating the GameObject ends coroutines, because disabling
            // only this component does not; it also clears the handle and the flag.
            StopAutoScroll();
        }

        #endregion

        #region Button Events

        private void RegisterButtonEvents()
        {
            if (closeButton != null)
            {
                // Added here and removed in OnDisable, so repeated enable/disable cycles never
                // stack duplicate listeners.
                closeButton.onClick.AddListener(OnCloseClicked);
            }
        }

        private void UnregisterButtonEvents()
        {
            if (closeButton != null)
            {
                closeButton.onClick.RemoveListener(OnCloseClicked);
            }
        }

        #endregion

        #region Scroll Events

        private void RegisterScrollEvents()
        {
            if (creditsScrollRect != null)
            {
                // The event also fires for the coroutine's own moves, which OnManualScroll filters
                // out by position.
                creditsScrollRect.onValueChanged.AddListener(OnManualScroll);
            }
        }

        private void UnregisterScrollEvents()
        {
            if (creditsScrollRect != null)
            {
                creditsScrollRect.onValueChanged.RemoveListener(OnManualScroll);
            }
        }

        #endregion

        #region Initialization

        private void InitializeCreditsText()
        {
            // Text set in the scene is kept; only a null or empty text is replaced, and a missing
            // text component is skipped.
            if (creditsText != null && string.IsNullOrEmpty(creditsText.text))
            {
                Debug.LogWarning("[CreditsPanel] Credits-Text ist leer! Nutze Platzhalter.");
                creditsText.text = GetPlaceholderCreditsText();
            }
        }

        private void ResetScrollState()
        {
            _isAutoScrolling = false;

            // Scroll ganz nach oben
            if (creditsScrollRect != null)
            {
                // Each opening starts at the top even if the last visit ended at the bottom.
                creditsScrollRect.verticalNormalizedPosition = 1f; // 1 = oben, 0 = unten
            }
        }

        #endregion

        #region Auto-Scroll

        private void StartAutoScroll()
        {
            // Prevents two coroutines from moving the same ScrollRect at once.
            StopAutoScroll(); // Falls bereits läuft
            _autoScrollCoroutine = StartCoroutine(AutoScrollCoroutine());
        }

        private void StopAutoScroll()
        {
            if (_autoScrollCoroutine != null)
            {
                StopCoroutine(_autoScrollCoroutine);
                _autoScrollCoroutine = null;
            }
            _isAutoScrolling = false;
        }

        private IEnumerator AutoScrollCoroutine()
        {
            Debug.Log($"[CreditsPanel] Auto-Scroll startet in {scrollDelay} Sekunden...");

            // Startverzögerung (User kann erst Credits lesen)
            yield return new WaitForSeconds(scrollDelay);

            // Checked only after the delay, so a missing ScrollRect costs the full wait before the
            // warning.
            if (creditsScrollRect == null)
            {
                Debug.LogWarning("[CreditsPanel] ScrollRect fehlt! Auto-Scroll abgebrochen.");
                yield break;
            }

            Debug.Log("[CreditsPanel] Auto-Scroll gestartet!");
            // Recorded before raising the flag so the first comparison in OnManualScroll uses the
            // current position, not one left from an earlier run.
            _lastAutoScrollPosition = creditsScrollRect.verticalNormalizedPosition;
            _isAutoScrolling = true;

            // Scroll nach unten bis zum Ende
            while (creditsScrollRect.verticalNormalizedPosition > 0f)
            {
                // Abbruch wenn User manuell scrollt
                if (!_isAutoScrolling)
                {
                    Debug.Log("[CreditsPanel] Auto-Scroll durch User unterbrochen.");
                    // Exits for good; auto-scroll resumes only after the panel is disabled and
                    // enabled again.
                    yield break;
                }

                // Scroll nach unten (verticalNormalizedPosition sinkt von 1 auf 0)
                float newPosition = creditsScrollRect.verticalNormalizedPosition - (scrollSpeed * Time.deltaTime);
                // The clamp makes the loop end at exactly 0: at 0.01 with speed 0.05 and a 0.25 s
                // frame, 0.01 - 0.0125 = -0.0025 becomes 0 and the while condition fails.
                creditsScrollRect.verticalNormalizedPosition = Mathf.Max(0f, newPosition);
                _lastAutoScrollPosition = creditsScrollRect.verticalNormalizedPosition;

                // One step per frame; multiplying by deltaTime keeps the speed independent of
                // frame rate.
                yield return null;
            }

            Debug.Log("[CreditsPanel] Auto-Scroll beendet (Ende erreicht).");
            // Reaching the bottom only clears the flag, so later manual scrolling back up does not
            // restart anything.
            _isAutoScrolling = false;
        }

        #endregion

        #region User Interaction

        /// <summary>
        /// The argument's y is the vertical normalized position; the 0.0001 tolerance absorbs float
        /// noise so only a real difference from the coroutine's last value counts as user input.
        /// </summary>
        private void OnManualScroll(Vector2 scrollPosition)
        {
            // User scrollt manuell → Auto-Scroll stoppen
            if (_isAutoScrolling && Mathf.Abs(scrollPosition.y - _lastAutoScrollPosition) > 0.0001f)
            {
                Debug.Log("[CreditsPanel] Manuelles Scrollen erkannt - Auto-Scroll gestoppt.");
                _isAutoScrolling = false;
            }
        }

        private void OnCloseClicked()
        {
            Debug.Log("[CreditsPanel] Close geklickt");

            if (mainMenuController != null)
            {
                // Panel switching is left to the menu controller; this panel does not hide itself
                // in that case.
                mainMenuController.ShowMainMenu();
            }
            else
            {
                Debug.LogWarning("[CreditsPanel] mainMenuController nicht zugewiesen! Schließe Panel direkt.");
                gameObject.SetActive(false);
            }
        }

        #endregion

        #region Placeholder

        /// <summary>
        /// Fallback text written with TextMeshPro rich-text tags (bold, size, italic) that the text
        /// component renders; the verbatim string keeps its line breaks.
        /// </summary>
        private string GetPlaceholderCreditsText()
        {
            return @"<b><size=32>BrasaVia - Game Credits</size></b>

<b>© 2026 Bluefin Interactive. All Rights Reserved.</b>

─────────────────────────────────

<b><size=24>Bluefin Interactive</size></b>

<b>Creative Direction & Development</b>
<b>Kestrel</b>
<i>Studio Director, Lead Developer, Creative Director</i>

─────────────────────────────────

<b><size=24>Development Team</size></b>

<b>Programming</b>
Lead Programmer – Kestrel
Gameplay Systems – Kestrel
Networking & Backend – Kestrel
UI/UX Programming – Kestrel

<b>Game Design</b>
Lead Designer – Kestrel
Systems Designer – Kestrel
Level Designer – Kestrel
Content Designer – Kestrel

<b>Art & Visual Design</b>
Art Direction – Kestrel
3D Modeling & Assets – Kestrel
UI/UX Design – Kestrel
Visual Effects – Kestrel

<b>Audio</b>
Audio Direction – Kestrel
Sound Design – Kestrel

<b>Production & Management</b>
Producer – Kestrel
Project Management – Kestrel

<b>Quality Assurance</b>
QA Lead – Kestrel
Testing – Kestrel

─────────────────────────────────

<b><size=24>Technology & Tools</size></b>

<b>Game Engine</b>
Unity Engine – Copyright 1998-2026, Unity Technologies

<b>Development Tools</b>
Visual Studio – Microsoft Corporation
Blender – Blender Foundation
Git – Version Control

<b>Backend Infrastructure</b>
Docker – Container Platform
MySQL – Database Management
Apache HTTP Server – Web Server

<b>Networking</b>
Photon Unity Networking – Exit Games GmbH
.NET 8 – Microsoft Corporation

─────────────────────────────────

<b><size=24>Asset Credits</size></b>

<b>Third-Party Assets</b>
<i>Third-party assets and libraries used under their respective licenses</i>

<b>Fonts & UI</b>
TextMesh Pro – Unity Technologies

─────────────────────────────────

<b><size=24>Special Thanks</size></b>

<b>Community</b>
Playtesters – BrasaVia Closed Beta Testers
Early Supporters – Thank you for your feedback and support

<b>Inspiration</b>
Classic Space MMOs – For pioneering the genre
The Community – For your continued support and feedback

─────────────────────────────────

<b><size=24>Legal</size></b>

<b>Copyright Notice</b>
BrasaVia TM & © 2026 Bluefin Interactive.
All Rights Reserved.

All in-game assets, graphics, music, logos, and code are copyright protected.
Unauthorized use, reproduction, or distribution is strictly prohibited.

─────────────────────────────────

<b><size=24>Contact</size></b>

<b>Studio:</b> Bluefin Interactive
<b>Email:</b> support@bluefin.example
<b>Website:</b> https://bluefin.example <i>(coming soon)</i>

─────────────────────────────────

<b>Stand:</b> Juni 2026 | Version 1.0
<b>Developed with ❤️ in Germany</b>";
        }

        #endregion
    }
}
