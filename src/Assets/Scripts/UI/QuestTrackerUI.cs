/*
 * Shows the mission name, objective description and progress for the MissionManager's current
 * objective. On enable it subscribes to the manager's update and objective-activated events and
 * redraws at once. On disable it unsubscribes from the same instance it stored.
 */
using System.Linq;
using UnityEngine;
using TMPro;
using BrasaVia.Core;

namespace BrasaVia.UI
{
    /// <summary>
    /// Quest-Tracker im gameplayCanvas: zeigt das aktuelle Ziel des MissionManager
    /// (Mission, Beschreibung, Fortschritt). Ein- und ausgeblendet wird er vom PersistentUIManager.
    /// </summary>
    public class QuestTrackerUI : MonoBehaviour
    {
        [Header("Texte")]
        [Tooltip("Name der Mission")]
        [SerializeField] private TMP_Text missionText;
        [Tooltip("Beschreibung des aktuellen Ziels")]
        [SerializeField] private TMP_Text objectiveText;
        [Tooltip("Fortschritt (\"N / M\")")]
        [SerializeField] private TMP_Text progressText;

        /// <summary>
        /// Keeps the exact manager that was subscribed to, because MissionManager.Instance could be
        /// null or another object by the time OnDisable runs.
        /// </summary>
        private MissionManager _subscribed;

        private void OnEnable()
        {
            _subscribed = MissionManager.Instance;
            if (_subscribed != null)
            {
                _subscribed.OnMissionsUpdated    += Refresh;
                _subscribed.OnObjectiveActivated += OnObjectiveActivated;
            }
            Refresh();
        }

        private void OnDisable()
        {
            if (_subscribed != null)
            {
                _subscribed.OnMissionsUpdated    -= Refresh;
                _subscribed.OnObjectiveActivated -= OnObjectiveActivated;
                _subscribed = null;
            }
        }

        /// <summary>
        /// Lets the parameterless Refresh handle the event. The activated objective is ignored
        /// because Refresh looks up the current objective itself.
        /// </summary>
        private void OnObjectiveActivated(MissionManager.ObjectiveData _) => Refresh();

        private void Refresh()
        {
            MissionManager mm = MissionManager.Instance;
            MissionManager.ObjectiveData objective = mm?.GetCurrentObjective();
            // Finds the first active mission whose objective list contains this objective. If none
            // matches, the mission text goes blank while the objective still shows.
            MissionManager.MissionData mission = objective == null ? null
                : mm.GetActiveMissions().FirstOrDefault(m => m.objectives.Contains(objective));

            if (missionText != null)   missionText.text   = mission?.name ?? "";
            if (objectiveText != null) objectiveText.text = objective?.description ?? "";
            // Without an objective all three texts are emptied. Progress 3 with target 5 reads "3
            // / 5".
            if (progressText != null)  progressText.text  = objective != null ? $"{objective.progress} / {objective.target_count}" : "";
        }
    }
}
