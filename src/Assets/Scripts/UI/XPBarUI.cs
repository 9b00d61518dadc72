/*
 * Shows level progress as a horizontal fill and, polled once per second, the progress of an
 * unfinished skill training. XP changes arrive through GameSession.OnXPChanged. Refresh also runs
 * on enable and whenever the game state switches to Playing, and reads its values from
 * GameSession.Instance.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using BrasaVia.Core;

namespace BrasaVia.UI
{
    public class XPBarUI : MonoBehaviour
    {
        [SerializeField] private Image xpFill;

        [SerializeField] private Image skillTrainingFill;
        [SerializeField] private GameObject skillTrainingPanel;

        private float _nextSkillPoll;

        private void Awake()
        {
            if (xpFill == null)
            {
                Debug.LogError("[XPBarUI] xpFill nicht zugewiesen! Im PersistentGameUI.prefab verdrahten.", this);
                return;
            }
            // Forces fill settings so that fillAmount controls the visible width from the left. A
            // missing reference only logs an error; the component keeps running.
            xpFill.type = Image.Type.Filled;
            xpFill.fillMethod = Image.FillMethod.Horizontal;
            xpFill.fillOrigin = (int)Image.OriginHorizontal.Left;
        }

        private void OnEnable()
        {
            GameSession.OnXPChanged += HandleXPChanged;

            // Refresh beim State-Wechsel
            if (GameStateManager.Instance != null)
                GameStateManager.Instance.OnStateChanged += OnStateChanged;

            Refresh();
        }

        private void OnDisable()
        {
            GameSession.OnXPChanged -= HandleXPChanged;
            if (GameStateManager.Instance != null)
                GameStateManager.Instance.OnStateChanged -= OnStateChanged;
        }

        private void OnStateChanged(GameStateManager.GameState from, GameStateManager.GameState to)
        {
            // Nach Wechsel in den Playing-State Refresh
            if (to == GameStateManager.GameState.Playing)
                Refresh();
        }

        private void Update()
        {
            // Limits skill polling to once per second of unscaled time. _nextSkillPoll starts at
            // 0, so the first Update polls immediately.
            if (Time.unscaledTime < _nextSkillPoll) return;
            _nextSkillPoll = Time.unscaledTime + 1f;
            RefreshSkillTraining();
        }

        private void HandleXPChanged(long xp, long toNext)
        {
            RefreshXPBar(xp, toNext);
        }

        public void Refresh()
        {
            var session = GameSession.Instance;
            if (session == null)
            {
                Debug.LogWarning("[XPBarUI] Refresh: GameSession null");
                return;
            }

            Debug.Log($"[XPBarUI] Refresh: progress={session.ExperienceProgress}/{session.ExperienceToNextLevel} (total={session.Experience}) | fillType={xpFill?.type}");
            RefreshXPBar(session.ExperienceProgress, session.ExperienceToNextLevel);
            RefreshSkillTraining();
        }

        private void RefreshXPBar(long xp, long toNext)
        {
            if (xpFill == null) return;
            // Example: xp 250 and toNext 1000 give 0.25. A toNext of zero or less gives an empty
            // bar instead of dividing by zero.
            xpFill.fillAmount = toNext > 0 ? Mathf.Clamp01((float)xp / toNext) : 0f;
        }

        private void RefreshSkillTraining()
        {
            var session = GameSession.Instance;
            if (session == null) return;

            var training = session.CurrentSkillTraining;
            // The panel is hidden when there is no training or the training is complete, and the
            // fill is then left unchanged.
            bool has = training != null && !training.IsComplete;

            if (skillTrainingPanel != null)
                skillTrainingPanel.SetActive(has);

            if (has && skillTrainingFill != null)
                skillTrainingFill.fillAmount = training.Progress;
        }
    }
}
