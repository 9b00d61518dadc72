/*
 * Shows one skill in an overlay with its category, description, effect, level, next-level training
 * time and a status line, and offers a train button. A caller opens it with Show, passing the
 * skill, whether its parent skill is unlocked, and a callback. The popup never trains by itself;
 * it hands the current skill to that callback. While the shown skill is training, Update redraws
 * the status once per second so the countdown advances. Hide deactivates the object and drops the
 * skill, which stops that timer and makes later clicks do nothing.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using BrasaVia.Core;

namespace BrasaVia.UI
{
    // ════════════════════════════════════════════════════════════════
    // SkillDetailPopup
    // Overlay-Popup für Skill-Details + Training.
    // ════════════════════════════════════════════════════════════════
    public class SkillDetailPopup : MonoBehaviour
    {
        [Header("Skill-Infos")]
        public TextMeshProUGUI skillNameText;
        public TextMeshProUGUI categoryText;
        public TextMeshProUGUI descText;
        public TextMeshProUGUI effectText;
        public TextMeshProUGUI levelText;
        public TextMeshProUGUI trainingTimeText;
        public TextMeshProUGUI statusText;

        [Header("Buttons")]
        public Button          trainButton;
        public TextMeshProUGUI trainButtonLabel;
        public Button          closeButton;

        private GameSession.SkillInfo _currentSkill;
        private bool                  _parentUnlocked;
        /// <summary>
        /// Stored by Show and invoked only from OnTrainClicked, so what training does is up to the
        /// caller.
        /// </summary>
        private Action<GameSession.SkillInfo> _onTrain;
        private float _refreshTimer = 0f;
        private bool _awakeRan = false;

        void Awake()
        {
            // The flag guards the listener registration and the self-hide so they happen at most
            // once for this component.
            if (_awakeRan) return;
            _awakeRan = true;

            if (trainButton != null)
                trainButton.onClick.AddListener(OnTrainClicked);
            else
                Debug.LogWarning("[SkillDetailPopup] trainButton nicht zugewiesen!", this);

            if (closeButton != null)
                closeButton.onClick.AddListener(Hide);
            else
                Debug.LogWarning("[SkillDetailPopup] closeButton nicht zugewiesen!", this);

            // The popup starts hidden and only becomes visible through Show.
            gameObject.SetActive(false);
        }

        void Update()
        {
            if (_currentSkill != null && _currentSkill.IsTraining)
            {
                _refreshTimer += Time.deltaTime;
                // The timer is reset to zero rather than reduced by one second, so any frame time
                // beyond the second is dropped.
                if (_refreshTimer >= 1f)
                {
                    _refreshTimer = 0f;
                    RefreshStatus();
                }
            }
        }

        public void Show(GameSession.SkillInfo skill, bool parentUnlocked,
                         Action<GameSession.SkillInfo> onTrain)
        {
            _currentSkill   = skill;
            _parentUnlocked = parentUnlocked;
            _onTrain        = onTrain;
            _refreshTimer   = 0f;
            // Activation comes before Refresh so the object is visible when its texts are filled;
            // the log that follows only reports layout and hierarchy state.
            gameObject.SetActive(true);

            // Diagnose: prüfe RectTransform des Popups und seiner Parent-Kette
            var rt = GetComponent<RectTransform>();
            Debug.Log($"[SkillDetailPopup] Show: activeSelf={gameObject.activeSelf} activeInHierarchy={gameObject.activeInHierarchy} | " +
                      $"sizeDelta={rt?.sizeDelta} anchorMin={rt?.anchorMin} anchorMax={rt?.anchorMax} | " +
                      $"parent='{transform.parent?.name}' parentActive={transform.parent?.gameObject.activeInHierarchy}",
                      this);

            Refresh();
        }

        public void Hide()
        {
            gameObject.SetActive(false);
            _currentSkill = null;
        }

        public void RefreshCurrentSkill()
        {
            // Re-reads the stored skill object, so changes made to that same instance appear; a
            // hidden popup ignores the call.
            if (gameObject.activeSelf)
                Refresh();
        }

        private void Refresh()
        {
            if (_currentSkill == null) return;
            var s = _currentSkill;

            if (skillNameText != null) skillNameText.text = s.DisplayName;

            // Known category keys are translated; any other key is shown unchanged.
            if (categoryText != null)
                categoryText.text = s.Category switch
                {
                    "weapons"  => "Waffen",
                    "hull"     => "Hülle",
                    "engine"   => "Antrieb",
                    "computer" => "Computer",
                    _          => s.Category,
                };

            if (descText != null)
                descText.text = s.Description;

            if (effectText != null)
                effectText.text = string.IsNullOrEmpty(s.EffectDesc) ? "" : "► " + s.EffectDesc;

            if (levelText != null)
                levelText.text = $"Level {s.CurrentLevel} / {s.MaxLevel}";

            if (trainingTimeText != null)
            {
                if (s.IsComplete)
                    trainingTimeText.text = "—";
                else
                {
                    // The time shown is for the next level, e.g. at level 2 the entry with Level 3
                    // is looked up. Without a session, a time table or a matching entry, the field
                    // shows a dash.
                    int nextLevel = s.CurrentLevel + 1;
                    var trainInfo = GameSession.Instance?.SkillTrainingTimes
                                        ?.FirstOrDefault(t => t.Level == nextLevel);
                    trainingTimeText.text = trainInfo != null
                        ? $"Zeit für Level {nextLevel}: {FormatSeconds(trainInfo.TrainingSeconds)}"
                        : "—";
                }
            }

            RefreshStatus();
        }

        private void RefreshStatus()
        {
            if (_currentSkill == null) return;
            var s = _currentSkill;

            // A skill with ParentSkillId 0 has no predecessor and is never locked, whatever
            // parentUnlocked says.
            bool locked   = !_parentUnlocked && s.ParentSkillId != 0;
            bool maxed    = s.IsComplete;
            bool training = s.IsTraining;

            if (statusText != null)
            {
                // Status priority is locked, then maxed, then training, so a locked skill reports
                // locked even when it is at max level.
                if      (locked)   statusText.text = "Gesperrt – Vorgänger-Skill erforderlich";
                else if (maxed)    statusText.text = "Max Level erreicht";
                else if (training) statusText.text = FormatTrainingRemaining(s);
                else               statusText.text = "Bereit zum Trainieren";
            }

            if (trainButton != null)
            {
                trainButton.interactable = !locked && !maxed && !training;

                if (trainButtonLabel != null)
                {
                    // The label order differs from the status order: maxed is checked before
                    // locked.
                    if      (maxed)    trainButtonLabel.text = "Max Level";
                    else if (locked)   trainButtonLabel.text = "Gesperrt";
                    else if (training) trainButtonLabel.text = "In Training…";
                    else               trainButtonLabel.text = "Trainieren";
                }
            }
        }

        private void OnTrainClicked()
        {
            if (_currentSkill != null)
                _onTrain?.Invoke(_currentSkill);
        }

        private static string FormatSeconds(int secs)
        {
            var ts = TimeSpan.FromSeconds(secs);
            // TotalHours is truncated instead of using Hours, so spans over a day keep counting
            // up; e.g. 3725 seconds gives 1h 02m and 125 gives 2m 05s.
            if (ts.TotalHours   >= 1) return $"{(int)ts.TotalHours}h {ts.Minutes:D2}m";
            if (ts.TotalMinutes >= 1) return $"{ts.Minutes}m {ts.Seconds:D2}s";
            return $"{ts.Seconds}s";
        }

        private static string FormatTrainingRemaining(GameSession.SkillInfo skill)
        {
            var ts = skill.TrainingRemaining;
            // A zero or negative remaining time while IsTraining is still true shows
            // Abgeschlossen! instead of a countdown.
            if (ts.TotalSeconds <= 0)     return "Abgeschlossen!";
            if (ts.TotalHours   >= 1)     return $"In Training: {(int)ts.TotalHours}h {ts.Minutes:D2}m";
            if (ts.TotalMinutes >= 1)     return $"In Training: {ts.Minutes}m {ts.Seconds:D2}s";
            return $"In Training: {ts.Seconds}s";
        }
    }
}
