/*
 * Keeps the player's active missions in memory as a scene singleton. Start fetches them through
 * BackendAPI.GetActiveMissionsAsync and copies each DTO into MissionData and ObjectiveData,
 * replacing the whole list. After that, UpdateProgress sets absolute progress values and marks
 * objectives complete. Listeners get OnMissionsUpdated after each load or change,
 * OnObjectiveCompleted when an objective reaches its target, and OnObjectiveActivated for the
 * objective that is now due.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVia.Network;
using UnityEngine;

namespace BrasaVia.Core
{
    /// <summary>
    /// Aktive Missionen des Spielers mit ihren Zielen: lädt sie vom Server (GET /missions/active)
    /// und zählt den Fortschritt, den Tracker und Pickups melden.
    /// </summary>
    public class MissionManager : MonoBehaviour
    {
        [Serializable]
        public class MissionData
        {
            public int id;
            public string name;
            public string description;
            public string mission_type;
            public List<ObjectiveData> objectives = new List<ObjectiveData>();
        }

        [Serializable]
        public class ObjectiveData
        {
            public int id;
            public int step_order;
            public string objective_type;
            public string target_type;
            public string description;
            public int target_count;
            public int progress;
            public bool completed;
            public int spawn_ref_id;
            public float radius_trigger;
        }

        /// <summary>
        /// Each Awake overwrites Instance, so the latest manager wins; OnDestroy clears it only for
        /// its owner.
        /// </summary>
        public static MissionManager Instance { get; private set; }

        public event Action OnMissionsUpdated;
        public event Action<ObjectiveData> OnObjectiveCompleted;
        public event Action<ObjectiveData> OnObjectiveActivated;

        /// <summary>
        /// Replaced as a whole by each load, never merged.
        /// </summary>
        private List<MissionData> _missions = new List<MissionData>();

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// The first load starts here, so the list is empty until the server answers.
        /// </summary>
        private void Start() => LoadActiveMissions();

        /// <summary>
        /// Returns the live list, not a copy; after a reload, callers holding it still see the old
        /// missions.
        /// </summary>
        public List<MissionData> GetActiveMissions() => _missions;

        /// <summary>Erstes offenes Ziel (kleinste step_order) der aktiven Missionen; null = keins.</summary>
        public ObjectiveData GetCurrentObjective() =>
            _missions.SelectMany(m => m.objectives).Where(o => !o.completed).OrderBy(o => o.step_order).FirstOrDefault();

        /// <summary>Setzt den absoluten Fortschritt eines Ziels; am Zielwert ist es erledigt.</summary>
        public void UpdateProgress(int missionId, int objectiveId, int progress)
        {
            var mission = _missions.FirstOrDefault(m => m.id == missionId);
            var objective = mission?.objectives.FirstOrDefault(o => o.id == objectiveId);
            // An unknown mission or objective, an objective already done, or an unchanged value
            // ends the call without events, so repeating the same report raises nothing.
            if (objective == null || objective.completed || objective.progress == progress) return;

            objective.progress = progress;
            // Progress is absolute and may go down; with target_count 5, a report of 5 or 7
            // completes the objective and 4 only stores the value, and completed objectives are
            // then frozen by the check above.
            if (progress >= objective.target_count)
            {
                objective.completed = true;
                Debug.Log($"[MissionManager] Ziel erledigt: {objective.description} (Mission {mission.name})");
                OnObjectiveCompleted?.Invoke(objective);
                // The next objective is looked for only within the same mission, lowest step_order
                // first; if none is left, no activation is raised.
                var next = mission.objectives.Where(o => !o.completed).OrderBy(o => o.step_order).FirstOrDefault();
                if (next != null) OnObjectiveActivated?.Invoke(next);
            }
            // Raised for every stored change, whether or not it completed the objective.
            OnMissionsUpdated?.Invoke();
        }

        /// <summary>Lädt die aktiven Missionen neu vom Server.</summary>
        public async void LoadActiveMissions()
        {
            var dtos = await BackendAPI.GetActiveMissionsAsync();
            // The component may have been destroyed during the await; Unity's overloaded equality
            // makes this true then, and the result is dropped.
            if (this == null) return;
            // Copies every DTO field into local types, discarding the previous list together with
            // any progress set locally.
            _missions = dtos.Select(d => new MissionData
            {
                id = d.id,
                name = d.name,
                description = d.description,
                mission_type = d.mission_type,
                objectives = d.objectives.Select(o => new ObjectiveData
                {
                    id = o.id,
                    step_order = o.step_order,
                    objective_type = o.objective_type,
                    target_type = o.target_type,
                    description = o.description,
                    target_count = o.target_count,
                    progress = o.progress,
                    completed = o.completed,
                    spawn_ref_id = o.spawn_ref_id,
                    radius_trigger = o.radius_trigger,
                }).ToList(),
            }).ToList();
            Debug.Log($"[MissionManager] {_missions.Count} aktive Mission(en) geladen.");
            OnMissionsUpdated?.Invoke();
            // Announces the first open objective across all missions, which on a reload may repeat
            // one already announced.
            var current = GetCurrentObjective();
            if (current != null) OnObjectiveActivated?.Invoke(current);
        }
    }
}
