/*
 * Drives a tabbed corporation panel built on TabPanelController, showing either the three member
 * tabs (indexes 0 to 2) or the founding tab (index 3) depending on corp membership. Each enable
 * first sets which tab buttons are visible, possibly switching the active tab, and then refreshes
 * the content of whichever tab is active. Tab changes coming from the base class refresh the same
 * way. The founding form checks name and tag locally and reports its status in a text label.
 */
using BrasaVia.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrasaVia.UI
{
    public class CorpPanelController : TabPanelController
    {
        [Header("Overview Tab")]
        public TextMeshProUGUI corpNameText;
        public TextMeshProUGUI corpTagText;
        public TextMeshProUGUI corpDescText;
        public TextMeshProUGUI corpMemberCount;
        public Button leaveCorpButton;

        [Header("Members Tab")]
        public Transform memberList;
        public GameObject memberEntryPrefab;
        public Button kickButton;
        public Button promoteButton;

        [Header("Found Tab (kein Corp)")]
        public TMP_InputField foundNameInput;
        public TMP_InputField foundTagInput;
        public TMP_InputField foundDescInput;
        public Button foundButton;
        public TextMeshProUGUI foundCostText;
        public TextMeshProUGUI foundStatusText;

        void OnEnable()
        {
            // Order matters: UpdateCorpTabs may switch the active tab, and RefreshActiveTab must
            // then refresh the tab that ends up active rather than the earlier one.
            UpdateCorpTabs();
            RefreshActiveTab();
        }

        // Verdeckt TabPanelController.Start, das nach dem ersten OnEnable auf den ausgeblendeten Tab 0 zurückschalten würde.
        private void Start() { }

        protected override void Awake()
        {
            // Base setup runs first. Listeners are added here because Awake runs once per
            // component, so each button gets a single listener however often the panel is
            // re-enabled.
            base.Awake();
            leaveCorpButton?.onClick.AddListener(OnLeaveCorpClicked);
            kickButton?.onClick.AddListener(OnKickClicked);
            promoteButton?.onClick.AddListener(OnPromoteClicked);
            foundButton?.onClick.AddListener(OnFoundCorpClicked);
            if (foundCostText != null)
                foundCostText.text = "Kosten: 100.000 Credits";
        }

        protected override void OnTabChanged(int index)
        {
            RefreshActiveTab();
        }

        // ── Anzeige je nach Corp-Zugehörigkeit ──

        /// <summary>
        /// Zeigt die passenden Tabs basierend auf ob Spieler in einem Corp ist.
        /// Hat Spieler KEIN Corp → nur "Gründen" sichtbar.
        /// Hat Spieler ein Corp → nur "Übersicht", "Mitglieder", "Kriege" sichtbar.
        /// </summary>
        private void UpdateCorpTabs()
        {
            // Hiding a tab button does not move the selection, so the active index is corrected
            // afterwards: without a corp an active tab 0 to 2 jumps to 3, and with a corp an
            // active tab 3 jumps to 0.
            bool hasCorp = false;

            // Corp-Tabs: 0=Übersicht, 1=Mitglieder, 2=Kriege (Index 3 = Gründen NICHT hier)
            SetTabVisible(0, hasCorp);
            SetTabVisible(1, hasCorp);
            SetTabVisible(2, hasCorp);
            // Gründen-Tab ist Index 3
            SetTabVisible(3, !hasCorp);

            // Wenn der aktuelle Tab nicht mehr visible ist, zum ersten sichtbaren wechseln
            if (!hasCorp && _activeIndex < 3)
                SwitchTo(3);
            else if (hasCorp && _activeIndex == 3)
                SwitchTo(0);
        }

        private void SetTabVisible(int index, bool visible)
        {
            // Indexes past the configured tabs are ignored, so a panel with fewer than four tabs
            // skips the missing ones. A hidden tab also has its content deactivated, while showing
            // a tab leaves its content to the tab switching.
            if (index >= tabs.Length) return;
            tabs[index].tabButton?.gameObject.SetActive(visible);
            if (!visible && tabs[index].tabContent != null)
                tabs[index].tabContent.SetActive(false);
        }

        private void RefreshActiveTab()
        {
            // Index 2 and any other index have no case, so their content is left as it is.
            switch (_activeIndex)
            {
                case 0: RefreshOverview(); break;
                case 1: RefreshMembers(); break;
                case 3: RefreshFound(); break;
            }
        }

        // ── Tab-Refresh-Methoden (Platzhalter) ──

        private void RefreshOverview()
        {
            if (corpNameText != null) corpNameText.text = "– Kein Corp –";
            if (corpTagText != null) corpTagText.text = "";
            if (corpDescText != null) corpDescText.text = "";
            if (corpMemberCount != null) corpMemberCount.text = "0 Mitglieder";
        }

        private void RefreshMembers() { }

        private void RefreshFound()
        {
            if (foundStatusText != null)
                foundStatusText.text = "";
        }

        // ── Button-Callbacks ──

        private void OnLeaveCorpClicked()
        {
        }

        private void OnKickClicked()
        {
        }

        private void OnPromoteClicked()
        {
        }

        private void OnFoundCorpClicked()
        {
            // With an unassigned input the ?. yields null, which the emptiness check rejects like
            // empty text. The tag is upper-cased before its length check, so "abcd" passes as
            // "ABCD" and "abcde" fails.
            string name = foundNameInput?.text.Trim();
            string tag = foundTagInput?.text.Trim().ToUpper();
            string desc = foundDescInput?.text.Trim();

            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(tag))
            {
                ShowFoundStatus("Bitte Name und Tag eingeben.");
                return;
            }
            if (tag.Length > 4)
            {
                ShowFoundStatus("Tag darf max. 4 Zeichen haben.");
                return;
            }

            ShowFoundStatus("Gründe Corp...");
            ShowFoundStatus("Corp gegründet! (TODO: Backend)");
        }

        private void ShowFoundStatus(string msg)
        {
            if (foundStatusText != null)
                foundStatusText.text = msg;
        }
    }
}
