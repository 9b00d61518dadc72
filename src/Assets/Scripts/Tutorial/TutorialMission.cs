/*
 * Tracks the tutorial's open drones and items as sets of GameObjects. StartMission fills the sets
 * from every TutorialItem and TutorialDrone it finds, and the two report methods remove entries.
 * Once both sets are empty while the mission runs, it asks TutorialController.Instance for faction
 * selection a single time. Reports that arrive before StartMission change nothing, because the
 * sets are empty and _running is false.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrasaVia.Tutorial
{
    /// <summary>
    /// Gameplay-Ablauf im Tutorial-Sektor: nach dem Intro (StartMission) müssen alle Tutorial-Drohnen
    /// zerstört und alle Tutorial-Items eingesammelt werden; dann folgt die Fraktionswahl.
    /// </summary>
    public class TutorialMission : MonoBehaviour
    {
        public static TutorialMission Instance { get; private set; }

        /// <summary>
        /// HashSets make removal idempotent: reporting the same object twice, or one never tracked,
        /// changes nothing.
        /// </summary>
        private readonly HashSet<GameObject> _openItems = new HashSet<GameObject>();
        private readonly HashSet<GameObject> _openDrones = new HashSet<GameObject>();
        private bool _running;

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public void StartMission()
        {
            _openItems.Clear();
            _openDrones.Clear();
            // Only objects found at this moment are tracked; any spawned later never enter the
            // sets.
            foreach (var item in FindObjectsByType<TutorialItem>(FindObjectsSortMode.None)) _openItems.Add(item.gameObject);
            foreach (var drone in FindObjectsByType<TutorialDrone>(FindObjectsSortMode.None)) _openDrones.Add(drone.gameObject);
            _running = true;
            Debug.Log($"[TutorialMission] Mission gestartet: {_openDrones.Count} Drohnen, {_openItems.Count} Items.");
            // Checked at once, so a sector without drones or items goes straight to faction
            // selection.
            CheckDone();
        }

        public void OnItemCollected(GameObject item)
        {
            if (_openItems.Remove(item)) Debug.Log($"[TutorialMission] Item eingesammelt ({_openItems.Count} offen).");
            CheckDone();
        }

        public void OnDroneDestroyed(GameObject drone)
        {
            if (_openDrones.Remove(drone)) Debug.Log($"[TutorialMission] Drohne zerstört ({_openDrones.Count} offen).");
            CheckDone();
        }

        private void CheckDone()
        {
            if (!_running || _openItems.Count > 0 || _openDrones.Count > 0) return;
            // Cleared before the call, so later reports cannot request faction selection again.
            _running = false;
            Debug.Log("[TutorialMission] Alle Aufgaben erledigt → Fraktionswahl.");
            TutorialController.Instance?.OnFactionSelectRequested();
        }

    }
}
