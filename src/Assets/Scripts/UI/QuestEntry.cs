/*
 * Shows one quest from GameSession in the quest panel: its title, an objective list colored by
 * completion, optional narrative text, and a progress count and bar. Initialize stores the quest,
 * records its position in GameSession.CurrentQuests and fills any unassigned UI references by
 * looking up children by name. Every frame, Update re-reads the quest at that position from the
 * session, if it is still in range, and redraws, so session changes appear without calling
 * Initialize again. When the quest was not in the list, the stored reference is drawn as is.
 */
using TMPro;
using BrasaVia.Core;
using System.Linq;

using UnityEngine;
using UnityEngine.UI;

namespace BrasaVia.UI {
    /// <summary>
    /// UI-Eintrag für Quest-Display im QuestPanel
    /// Zeigt Quest-Titel, Objectives, Narrative und Progress
    /// </summary>
    public class QuestEntry : MonoBehaviour {
        [Header("UI Components")]
        public TextMeshProUGUI titleText;
        public TextMeshProUGUI objectivesText;
        public TextMeshProUGUI narrativeText;
        public TextMeshProUGUI progressText;
        public Slider progressBar;

        [Header("Scroll Settings")]
        [Tooltip("ScrollRect für Objectives-Liste (optional)")]
        public ScrollRect objectivesScrollRect;

        private BrasaVia.Core.GameSession.ActiveQuest _quest;
        private int _questIndex;

        /// <summary>
        /// Initialisiert diesen Quest-Entry mit Quest-Daten
        /// </summary>
        public void Initialize(BrasaVia.Core.GameSession.ActiveQuest quest) {
            _quest = quest;
            
            // Finde den Index dieser Quest in GameSession.CurrentQuests
            BrasaVia.Core.GameSession session = BrasaVia.Core.GameSession.Instance;
            if (session != null && session.CurrentQuests != null) {
                // IndexOf yields -1 when the quest is not in the list, which turns off the
                // per-frame re-read in Update.
                _questIndex = session.CurrentQuests.IndexOf(quest);
            } else {
                _questIndex = -1;
            }

            // Auto-find components if not assigned
            if (titleText == null) {
                // Transform.Find with a plain name searches only direct children, so these names
                // must sit directly under this object.
                titleText = transform.Find("Title")?.GetComponent<TextMeshProUGUI>();
            }
            if (objectivesText == null) {
                objectivesText = transform.Find("ObjectivesText")?.GetComponent<TextMeshProUGUI>();
            }
            if (narrativeText == null) {
                narrativeText = transform.Find("NarrativeText")?.GetComponent<TextMeshProUGUI>();
            }
            if (progressText == null) {
                progressText = transform.Find("ProgressText")?.GetComponent<TextMeshProUGUI>();
            }
            if (progressBar == null) {
                progressBar = transform.Find("ProgressBar")?.GetComponent<Slider>();
            }
            if (objectivesScrollRect == null) {
                // Returns the first ScrollRect on this object or its children, if there is one.
                objectivesScrollRect = GetComponentInChildren<ScrollRect>();
            }

            UpdateDisplay();
        }

        void Update() {
            // Update continuously (for real-time updates)
            if (_questIndex >= 0) {
                BrasaVia.Core.GameSession session = BrasaVia.Core.GameSession.Instance;
                if (session != null && session.CurrentQuests != null && _questIndex < session.CurrentQuests.Count) {
                    _quest = session.CurrentQuests[_questIndex];
                }
            }
            UpdateDisplay();
        }

        void UpdateDisplay() {
            // Nothing is drawn before Initialize has supplied a quest.
            if (_quest == null) return;

            // Update Title
            if (titleText != null) {
                titleText.text = _quest.Title;
            }

            // Update Objectives Text (combine all objectives)
            int totalObjectives = 0;
            if (objectivesText != null) {
                if (_quest.Objectives != null && _quest.Objectives.Count > 0) {
                    totalObjectives = _quest.Objectives.Count;
                    var sb = new System.Text.StringBuilder();
                    foreach (var obj in _quest.Objectives) {
                        // Rich-text tags show completed objectives in green with "[OK]" and open
                        // ones in gray with a circle; TrimEnd then drops the newline left by the
                        // last AppendLine.
                        string objText = obj.IsCompleted 
                            ? $"<color=#44FF44>[OK] {obj.Text}</color>" 
                            : $"<color=#AAAAAA>○ {obj.Text}</color>";
                        sb.AppendLine(objText);
                    }
                    objectivesText.text = sb.ToString().TrimEnd();
                } else {
                    objectivesText.text = _quest.Description;
                    // totalObjectives stays 0 when objectivesText is unassigned, and the scrollbar
                    // below is then hidden.
                    totalObjectives = 1; // Even description counts as "has content" for scrollbar purposes
                }
            }

            // Pro-Quest Scrollbar: nur anzeigen wenn Objectives > 1
            if (objectivesScrollRect != null) {
                var scrollbar = objectivesScrollRect.verticalScrollbar;
                if (scrollbar != null && scrollbar.gameObject != null) {
                    // The scrollbar shows only for two or more objectives; the description
                    // fallback counts as one.
                    scrollbar.gameObject.SetActive(totalObjectives > 1);
                }
            }

            // Update Narrative Text
            if (narrativeText != null) {
                bool hasNarrative = !string.IsNullOrEmpty(_quest.NarrativeText);
                narrativeText.text = hasNarrative ? _quest.NarrativeText : "";
                narrativeText.gameObject.SetActive(hasNarrative);
            }

            // Update Progress
            if (progressText != null && _quest.RequiredProgress > 0) {
                progressText.text = $"{_quest.CurrentProgress}/{_quest.RequiredProgress}";
            }

            if (progressBar != null && _quest.RequiredProgress > 0) {
                float progress = (float)_quest.CurrentProgress / _quest.RequiredProgress;
                progressBar.value = Mathf.Clamp01(progress);
            }
        }
    }
}
