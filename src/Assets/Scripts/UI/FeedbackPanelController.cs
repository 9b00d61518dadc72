/*
 * Sends a free-text feedback message. Enabling the panel hooks the close and apply buttons and
 * empties the input. Apply rejects a blank message, then sets _busy and locks both buttons while
 * awaiting FeedbackAPI.SendFeedbackAsync with the session's user, a timestamped subject, a fixed
 * category and the app version. A finally block unlocks them again. Every result is shown in a
 * single popup that is instantiated from a prefab on first use and then reused.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using System.Threading.Tasks;
using BrasaVia.Core;
using BrasaVia.API;

namespace BrasaVia.UI
{
    /// <summary>
    /// Feedback-Panel Controller (Minimal - nur Nachricht)
    /// Integration mit FeedbackAPI für dynamische Versionsnummer
    /// </summary>
    public class FeedbackPanelController : MonoBehaviour
    {
        #region Inspector Fields

        [Header("References")]
        [Tooltip("Referenz zum Main Menu Controller")]
        [SerializeField] private MainMenuController mainMenuController;

        [Tooltip("Message Popup Prefab (hat eigenes Canvas)")]
        [SerializeField] private MessagePopup messagePopupPrefab;

        [Header("UI Elements")]
        [SerializeField] private Button closeButton;
        [SerializeField] private Button applyButton;

        [SerializeField] private TMP_InputField messageField;

        #endregion

        #region Private Fields

        /// <summary>
        /// Blocks a second submit while a send is still awaited, even if a click gets through
        /// before the buttons turn non-interactive.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Created once and reused for every message; nothing in this class destroys it.
        /// </summary>
        private MessagePopup _messagePopupInstance;

        #endregion

        /// <summary>
        /// Lazily instantiates the popup with no parent, so it sits at the scene root and relies on
        /// its own canvas; if the prefab is missing the instance stays null and callers skip Show
        /// through the null-conditional.
        /// </summary>
        private void EnsurePopupInstance()
        {
            Debug.Log($"[FeedbackPanel] EnsurePopupInstance() called - _messagePopupInstance={_messagePopupInstance != null}");

            if (_messagePopupInstance != null)
            {
                Debug.Log("[FeedbackPanel] Popup bereits erstellt, skip");
                return;
            }

            Debug.Log($"[FeedbackPanel] Prüfe Prefab={messagePopupPrefab != null}");

            if (messagePopupPrefab != null)
            {
                // Prefab hat eigenes ROOT-Canvas mit Components direkt
                _messagePopupInstance = Instantiate(messagePopupPrefab);
                // Activated explicitly in case the prefab asset is saved inactive.
                _messagePopupInstance.gameObject.SetActive(true);

                Debug.Log($"[FeedbackPanel] ✓ MessagePopup erstellt: {_messagePopupInstance.name} (active={_messagePopupInstance.gameObject.activeSelf})");
            }
            else
            {
                Debug.LogWarning("[FeedbackPanel] ✗ messagePopupPrefab nicht zugewiesen!");
            }
        }

        #region Unity Lifecycle

        private void OnEnable()
        {
            RegisterButtonEvents();
            // Reopening the panel always starts with an empty message.
            ClearForm();
        }

        private void OnDisable()
        {
            UnregisterButtonEvents();
        }

        #endregion

        #region Button Events

        private void RegisterButtonEvents()
        {
            closeButton?.onClick.AddListener(OnCloseClicked);
            applyButton?.onClick.AddListener(OnApplyClicked);
        }

        private void UnregisterButtonEvents()
        {
            closeButton?.onClick.RemoveListener(OnCloseClicked);
            applyButton?.onClick.RemoveListener(OnApplyClicked);
        }

        #endregion

        #region Form Methods

        /// <summary>Leert das Feedback-Formular</summary>
        private void ClearForm()
        {
            if (messageField != null)
            {
                messageField.text = "";
            }
        }

        #endregion

        #region User Interaction

        private void OnCloseClicked()
        {
            Debug.Log($"[FeedbackPanel] OnCloseClicked() - mainMenuController={mainMenuController != null}");

            if (mainMenuController != null)
            {
                mainMenuController.ShowMainMenu();
            }
            else
            {
                Debug.LogWarning("[FeedbackPanel] mainMenuController nicht zugewiesen! Schließe Panel direkt.");
                gameObject.SetActive(false);
            }
        }

        private async void OnApplyClicked()
        {
            // Silently ignores clicks during a running send.
            if (_busy) return;

            // A missing input field gives null text, which counts as blank just like
            // whitespace-only input.
            if (string.IsNullOrWhiteSpace(messageField?.text))
            {
                EnsurePopupInstance();
                _messagePopupInstance?.Show("Fehler", "Bitte gib eine Nachricht ein!");
                return;
            }

            // Set before the await so clicks arriving during the network call return at the guard
            // above.
            _busy = true;
            SetButtonsEnabled(false);

            try
            {
                // The finally below unlocks the panel even if the send throws.
                await SendFeedback();
            }
            finally
            {
                _busy = false;
                SetButtonsEnabled(true);
            }
        }

        private async Task SendFeedback()
        {
            // ✅ Username aus GameSession
            string username = GameSession.Instance?.Username ?? "Guest";
            int userId = GameSession.Instance?.UserId ?? 0;
            // The subject built next uses the local clock in dd.MM.yyyy HH:mm form, so two sends
            // within the same minute share a subject.
            string message = messageField?.text ?? "";

            // ✅ Automatischer Subject (Datum vom PC)
            string subject = $"Feedback vom {DateTime.Now:dd.MM.yyyy HH:mm}";

            // ✅ API-Call (zentrale API verwendet)
            bool success = await FeedbackAPI.SendFeedbackAsync(new FeedbackData
            {
                user_id = userId,
                username = username,
                category = "Sonstiges",
                subject = subject,
                message = message,
                game_version = Application.version
            });

            // Only success clears the form; on failure the text stays so the user can retry
            // without retyping.
            if (success)
            {
                Debug.Log($"[FeedbackPanel] Send SUCCESS - zeige Success-Popup (_messagePopupInstance={_messagePopupInstance != null})");
                // ✅ Erfolg: Formular leeren
                ClearForm();

                EnsurePopupInstance();
                _messagePopupInstance?.Show("Erfolg", "Feedback erfolgreich gesendet! Danke für deine Rückmeldung.");
            }
            else
            {
                Debug.Log("[FeedbackPanel] Send FAILED - zeige Error-Popup");

                EnsurePopupInstance();
                _messagePopupInstance?.Show("Fehler", "Fehler beim Senden. Bitte versuche es später erneut.");
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Close is locked too, so the panel cannot be left mid-send before the result popup
        /// appears.
        /// </summary>
        private void SetButtonsEnabled(bool enabled)
        {
            if (applyButton != null) applyButton.interactable = enabled;
            if (closeButton != null) closeButton.interactable = enabled;
        }

        #endregion
    }
}
