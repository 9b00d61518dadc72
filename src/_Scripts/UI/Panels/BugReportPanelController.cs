/*
 * Collects a free-text bug description and sends it through FeedbackAPI together with the player's
 * session identity, a generated title and the game, Unity and OS versions. Button listeners are
 * attached on every enable and detached on every disable, and the form is emptied each time the
 * panel opens. While a send is awaited, _busy and the disabled buttons block a second submit and
 * closing the panel. Results and validation errors appear in a single popup created from a prefab
 * on first use and reused afterwards.
 */
using BrasaVia.API;
using BrasaVia.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Threading.Tasks;

namespace BrasaVia.UI
{
    /// <summary>
    /// Steuert das Bug-Report-Panel: Formular zum Melden von Bugs.
    /// </summary>
    public class BugReportPanelController : MonoBehaviour
    {
        [Header("References")]
        [SerializeField, Tooltip("Referenz zum Main Menu Controller")]
        private MainMenuController mainMenuController;
        
        [SerializeField, Tooltip("Message Popup Prefab (hat eigenes Canvas)")]
        private MessagePopup messagePopupPrefab;

        [Header("UI Elements")]
        [SerializeField] private Button closeButton;
        [SerializeField] private Button applyButton;

        [SerializeField] private TMP_InputField descriptionField;

        private bool _busy;
        /// <summary>
        /// Created lazily by EnsurePopupInstance and kept for the controller's lifetime, so every
        /// message reuses the same popup.
        /// </summary>
        private MessagePopup _messagePopupInstance;

        private void EnsurePopupInstance()
        {
            Debug.Log($"[BugReportPanel] EnsurePopupInstance() called - _messagePopupInstance={_messagePopupInstance != null}");
            if (_messagePopupInstance != null)
            {
                Debug.Log($"[BugReportPanel] Popup bereits erstellt, skip");
                return;  // Already created
            }
            
            Debug.Log($"[BugReportPanel] Prüfe Prefab={messagePopupPrefab != null}");
            // Instantiate without a parent places the popup at the scene root, apart from this
            // panel's hierarchy. If the prefab is unassigned the instance stays null, and the
            // callers' ?.Show calls then do nothing, so the message only reaches the log.
            if (messagePopupPrefab != null)
            {
                _messagePopupInstance = Instantiate(messagePopupPrefab);
                _messagePopupInstance.gameObject.SetActive(true);  // Ensure active
                Debug.Log($"[BugReportPanel] ✓ MessagePopup erstellt: {_messagePopupInstance.name} (active={_messagePopupInstance.gameObject.activeSelf})");
            }
            else
                Debug.LogWarning($"[BugReportPanel] ✗ messagePopupPrefab nicht zugewiesen!");
        }

        void OnEnable()
        {
            // Pairs with OnDisable: because listeners are added on each enable, removing them on
            // disable keeps a reopened panel from firing its handlers twice.
            RegisterButtonEvents();
            ClearForm();
        }

        void OnDisable()
        {
            UnregisterButtonEvents();
        }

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

        private void ClearForm()
        {
            if (descriptionField != null)
                descriptionField.text = "";
        }

        private void OnCloseClicked()
        {
            Debug.Log($"[BugReportPanel] OnCloseClicked() - mainMenuController={mainMenuController != null}");
            if (mainMenuController != null)
            {
                mainMenuController.ShowMainMenu();
            }
            else
            {
                Debug.LogWarning("[BugReportPanel] mainMenuController nicht zugewiesen! Schließe Panel direkt.");
                // Deactivating this GameObject also runs OnDisable, which detaches the listeners.
                gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Declared async void because it serves as a button callback; the _busy check returns at
        /// once while a previous send is still awaited.
        /// </summary>
        private async void OnApplyClicked()
        {
            if (_busy) return;

            // Validate
            if (string.IsNullOrWhiteSpace(descriptionField?.text))
            {
                EnsurePopupInstance();
                _messagePopupInstance?.Show("Fehler", "Bitte gib eine Fehlerbeschreibung ein.");
                return;
            }

            _busy = true;
            SetButtonsEnabled(false);

            // The finally block releases the flag and buttons even if SendBugReport throws.
            try
            {
                await SendBugReport();
            }
            finally
            {
                _busy = false;
                SetButtonsEnabled(true);
            }
        }

        private async Task SendBugReport()
        {
            // Get user info from session
            var session = GameSession.Instance;
            // Without a session the report goes out as "Guest" with user id 0.
            string username = session?.Username ?? "Guest";
            int userId = session?.UserId ?? 0;

            // Use user-provided description directly (no severity/title)
            string userDescription = descriptionField?.text ?? "";
            
            // Auto-generate data (hidden from player)
            string autoTitle = $"Bug-Report vom {DateTime.Now:dd.MM.yyyy HH:mm}";

            // Send to backend
            var data = new BugReportData
            {
                user_id = userId,
                username = username,
                severity = "Mittel",
                title = autoTitle,
                description = userDescription,
                steps_to_reproduce = "", // Skipped for minimal UI
                game_version = Application.version,
                unity_version = Application.unityVersion,
                os = SystemInfo.operatingSystem
            };

            // The form is cleared only on success, so a failed report keeps its text for another
            // try.
            bool success = await FeedbackAPI.SendBugReportAsync(data);

            if (success)
            {
                Debug.Log($"[BugReportPanel] Send SUCCESS - zeige Success-Popup (_messagePopupInstance={_messagePopupInstance != null})");
                ClearForm();
                // Show success message
                EnsurePopupInstance();
                _messagePopupInstance?.Show("Erfolg", "Bug-Report erfolgreich gesendet! Danke für deine Hilfe.");
            }
            else
            {
                Debug.Log($"[BugReportPanel] Send FAILED - zeige Error-Popup");
                // Show error message
                EnsurePopupInstance();
                _messagePopupInstance?.Show("Fehler", "Fehler beim Senden. Bitte versuche es später erneut.");
            }
        }

        private void SetButtonsEnabled(bool enabled)
        {
            if (applyButton != null)
                applyButton.interactable = enabled;
            // Close is disabled too, so the panel cannot be left while a send is pending.
            if (closeButton != null)
                closeButton.interactable = enabled;
        }
    }
}
