/*
 * Drives a two-tab social panel on top of TabPanelController, whose _activeIndex selects the tab:
 * 0 for friends, 1 for group. Enabling the panel and every tab switch go through RefreshActiveTab.
 * The buttons wired in Awake each report their action through the shared status text. In the shown
 * code, the handlers change only that text and the invite field.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace BrasaVia.UI
{
    /// <summary>
    /// Steuert das Social-Panel mit 2 Tabs: Friends (0), Group (1).
    /// </summary>
    public class SocialPanelController : TabPanelController
    {
        // ================================================================
        // INSPECTOR – Friends Tab
        // ================================================================
        [Header("Friends Tab")]
        public Transform friendsList;
        public GameObject friendEntryPrefab;
        public TMP_InputField inviteInputField;
        public Button inviteButton;

        // ================================================================
        // INSPECTOR – Group Tab
        // ================================================================
        [Header("Group Tab")]
        public Transform groupMemberList;
        public GameObject groupEntryPrefab;
        public Button inviteToGroupButton;
        public Button leaveGroupButton;

        // ================================================================
        // INSPECTOR – Gemeinsam
        // ================================================================
        [Header("Status")]
        public TextMeshProUGUI statusText;

        // ================================================================
        // LIFECYCLE
        // ================================================================
        private void OnEnable()
        {
            // Refreshes whichever tab is active each time the panel is shown, so the status line
            // starts cleared and hidden.
            RefreshActiveTab();
        }

        protected override void Awake()
        {
            // The base class initialisation runs before the buttons are wired here.
            base.Awake();

            // Unassigned buttons are skipped by the null-conditional calls.
            inviteButton?.onClick.AddListener(OnInviteFriend);
            leaveGroupButton?.onClick.AddListener(OnLeaveGroup);
            inviteToGroupButton?.onClick.AddListener(OnInviteToGroup);
        }

        // ================================================================
        // TAB WECHSEL
        // ================================================================
        protected override void OnTabChanged(int index)
        {
            RefreshActiveTab();
        }

        private void RefreshActiveTab()
        {
            // An index other than 0 or 1 refreshes nothing.
            switch (_activeIndex)
            {
                case 0: RefreshFriends(); break;
                case 1: RefreshGroup();   break;
            }
        }

        // ================================================================
        // FRIENDS
        // ================================================================
        private void RefreshFriends()
        {
            ShowStatus("");
        }

        private void OnInviteFriend()
        {
            // With no input field the name is null, and whitespace-only input trims to empty; both
            // cases show the prompt.
            string name = inviteInputField?.text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                ShowStatus("Bitte Namen eingeben.");
                return;
            }

            // Only a confirmation is shown; the field is then emptied for the next name.
            ShowStatus($"Einladung gesendet an: {name}");

            if (inviteInputField != null)
                inviteInputField.text = "";
        }

        // ================================================================
        // GROUP
        // ================================================================
        private void RefreshGroup()
        {
            ShowStatus("");
        }

        private void OnLeaveGroup()
        {
            // Shows a fixed message; nothing else changes here.
            ShowStatus("Gruppe verlassen.");
        }

        private void OnInviteToGroup()
        {
            ShowStatus("Gruppeneinladung gesendet.");
        }

        // ================================================================
        // HELPERS
        // ================================================================
        private void ShowStatus(string msg)
        {
            if (statusText != null)
            {
                statusText.text = msg;
                // An empty message hides the status object, so passing an empty string both clears
                // and hides it.
                statusText.gameObject.SetActive(!string.IsNullOrEmpty(msg));
            }
        }
    }
}
