using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TMPro;
using BrasaVia.Core;

namespace BrasaVia.Tutorial
{
    /// <summary>
    /// Tutorial-Missions-HUD (Ziel + Checkliste).
    /// Lauscht auf <see cref="MissionManager.OnMissionsUpdated"/> und aktualisiert
    /// bei <see cref="MissionManager.OnObjectiveCompleted"/>.
    /// </summary>
    public class TutorialHUD : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the last HUD to wake wins.
        /// </summary>
        public static TutorialHUD Instance { get; private set; }

        [Header("Panel")]
        [SerializeField] private GameObject hudRoot;
        [SerializeField] private TMP_Text   titleText;
        [SerializeField] private TMP_Text   objectiveText;
        [SerializeField] private Transform  checklistContainer;
        [SerializeField] private GameObject checkItemPrefab;

        [Header("Farben")]
        [SerializeField] private Color colorPending = new Color(0.8f, 0.8f, 0.8f);
        [SerializeField] private Color colorDone    = new Color(0.4f, 1f, 0.5f);
        [SerializeField] private Color colorActive  = Color.white;

        private void Awake()
        {
            Instance = this;

            // Subscribes only if MissionManager already exists at Awake. Otherwise this HUD never
            // receives mission events.
            if (MissionManager.Instance != null)
            {
                MissionManager.Instance.OnMissionsUpdated    += LoadTutorialMission;
                MissionManager.Instance.OnObjectiveCompleted += OnObjectiveComplete;
            }
        }

        private void OnDestroy()
        {
            if (MissionManager.Instance != null)
            {
                MissionManager.Instance.OnMissionsUpdated    -= LoadTutorialMission;
                MissionManager.Instance.OnObjectiveCompleted -= OnObjectiveComplete;
            }
        }

        /// <summary>
        /// Laedt die Tutorial-Mission aus dem MissionManager. Wird bei
        /// OnMissionsUpdated aufgerufen, damit die Checkliste dem aktuellen Stand entspricht.
        /// </summary>
        private void LoadTutorialMission()
        {
            if (MissionManager.Instance == null)
                return;

            // The first active mission with mission_type "tutorial" is used. Without one, the HUD
            // keeps its current content.
            MissionManager.MissionData tutorialMission = MissionManager.Instance.GetActiveMissions()
                .FirstOrDefault(m => m.mission_type == "tutorial");

            if (tutorialMission == null)
                return;

            SetObjective(tutorialMission.name, tutorialMission.description);

            // Rows follow step_order, so row i is the i-th objective in this order.
            // OnObjectiveComplete must sort the same way or it ticks the wrong row.
            List<MissionManager.ObjectiveData> orderedObjectives = tutorialMission.objectives
                .OrderBy(o => o.step_order)
                .ToList();
            string[] objectiveDescriptions = orderedObjectives
                .Select(o => o.description)
                .ToArray();
            SetChecklist(objectiveDescriptions);

            // Bereits abgeschlossene Objectives nachzeichnen (z.B. Reload).
            for (int i = 0; i < orderedObjectives.Count; i++)
            {
                // Replays ticks for objectives that were already completed before this rebuild.
                if (orderedObjectives[i].completed)
                    CheckItem(i, true);
            }
        }

        /// <summary>
        /// Ein Objective ist fertig: Checkbox abhaken,
        /// falls es zur aktuellen Tutorial-Checkliste gehoert (gleiche step_order-
        /// Sortierung wie LoadTutorialMission, damit der checkListIndex stimmt).
        /// </summary>
        private void OnObjectiveComplete(MissionManager.ObjectiveData obj)
        {
            if (MissionManager.Instance == null)
                return;

            MissionManager.MissionData tutorialMission = MissionManager.Instance.GetActiveMissions()
                .FirstOrDefault(m => m.mission_type == "tutorial");
            if (tutorialMission == null)
                return;

            // The index is -1 when the objective belongs to another mission, and that case is
            // ignored.
            int index = tutorialMission.objectives
                .OrderBy(o => o.step_order)
                .ToList()
                .FindIndex(o => o.id == obj.id);
            if (index >= 0)
                CheckItem(index, true);
        }

        // ── Öffentliche API ───────────────────────────────────────────────────

        /// <summary>Setzt den Titel und die Beschreibung des aktuellen Ziels.</summary>
        public void SetObjective(string title, string description)
        {
            if (titleText != null)     titleText.text     = title;
            if (objectiveText != null) objectiveText.text = description;
        }

        /// <summary>Baut die Checkliste neu auf (alle Items offen).</summary>
        public void SetChecklist(string[] items)
        {
            if (checklistContainer == null || checkItemPrefab == null)
                return;

            // Alte Items entfernen
            foreach (Transform child in checklistContainer)
                Destroy(child.gameObject);
            checklistContainer.DetachChildren();   // Destroy wirkt erst am Frame-Ende; CheckItem soll die neuen Zeilen treffen

            // Neue Items anlegen
            foreach (string itemText in items)
            {
                GameObject go = Instantiate(checkItemPrefab, checklistContainer);
                TMP_Text label = go.GetComponentInChildren<TMP_Text>();
                if (label != null)
                {
                    // The prefix is exactly four characters, which CheckItem cuts off with
                    // Substring(4).
                    label.text  = "[ ] " + itemText;
                    label.color = colorPending;
                }
            }
        }

        /// <summary>Markiert ein Checklisten-Item als erledigt (wird grün).</summary>
        public void CheckItem(int index, bool done = true)
        {
            if (checklistContainer == null)
                return;

            // Indices past the current rows are ignored, for example a tick that arrives before
            // SetChecklist has built the list.
            if (index >= checklistContainer.childCount)
                return;

            // Assumes the label still starts with the four-character prefix set in SetChecklist.
            // Text shorter than four characters makes Substring throw.
            TMP_Text label = checklistContainer.GetChild(index).GetComponentInChildren<TMP_Text>();
            if (label == null)
                return;

            // Checkbox-Prefix tauschen
            string raw = label.text.Substring(4); // "[ ] " oder "[x] " rauswerfen
            // Calling with done set to false restores the open box and the pending colour.
            label.text  = (done ? "[x] " : "[ ] ") + raw;
            label.color = done ? colorDone : colorPending;
        }

        /// <summary>Zeigt oder versteckt das gesamte HUD.</summary>
        public void Show(bool visible) => hudRoot?.SetActive(visible);
    }
}
