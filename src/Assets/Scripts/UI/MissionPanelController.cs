/*
 * Loads daily, active and available missions from the backend each time the panel is enabled and
 * builds one MissionEntryUI row per mission into three scroll areas. All three requests are
 * started before any is awaited, and the old rows are destroyed only after every reply has
 * arrived. Each spawned row is tracked in one list so a reload clears all sections at once. Clicks
 * come back through OnClaimClicked and OnAcceptClicked, which disable the row, call the backend
 * and, on success, update that row in place; a successful claim also adds the rewards to
 * GameSession.
 */
using System.Collections.Generic;
using TMPro;
using BrasaVia.Network;
using static BrasaVia.Network.BackendAPI;
using BrasaVia.Core;
using UnityEngine;
using UnityEngine.UI;

namespace BrasaVia.UI {
    /// <summary>
    /// MissionPanelController – Missionspanel.
    ///
    /// Drei Bereiche:
    ///   1. Daily Missions (Belohnung abholen wenn completed)
    ///   2. Aktive Missionen
    ///   3. Verfuegbare Missionen (annehmen)
    /// </summary>
    public class MissionPanelController : UnityEngine.MonoBehaviour {
        /// <summary>
        /// Rows from all three sections. ClearEntries destroys only these, so other children of the
        /// content areas stay in place.
        /// </summary>
        private readonly List<GameObject> _spawnedEntries = new List<GameObject>();

        [Header("Scroll-Content-Bereiche")]
        public Transform dailyContent;
        public Transform activeContent;
        public Transform availableContent;

        [Header("Prefab")]
        public GameObject missionEntryPrefab;

        [Header("Labels")]
        public TMPro.TextMeshProUGUI loadingLabel;
        public TMPro.TextMeshProUGUI emptyDailyLabel;
        public TMPro.TextMeshProUGUI emptyActiveLabel;
        public TMPro.TextMeshProUGUI emptyAvailableLabel;

        void OnEnable() {
            // Runs on every activation, so reopening the panel always asks the server again.
            LoadMissionsAsync();
        }

        // ────────────── LADEN ──────────────

        private async void LoadMissionsAsync() {
            // The loading label stays visible until all three requests have returned.
            SetLoading(true);

            // Null when no session exists; it is passed to the available-missions request
            // unchanged.
            string sectorKey = GameSession.Instance?.CurrentSectorKey;

            // All three tasks are created before the first await so the requests can be in flight
            // together; the awaits that follow only fix the order in which results are read.
            var dailyTask   = BackendAPI.GetDailyMissionsAsync();
            var activeTask  = BackendAPI.GetActiveMissionsAsync();
            var availableTask = BackendAPI.GetAvailableMissionsAsync(sectorKey);

            var daily     = await dailyTask;
            var active    = await activeTask;
            var available = await availableTask;

            // Old rows stay until new data is ready, then are replaced in one step.
            ClearEntries();
            SetLoading(false);

            BuildDailySection(daily);
            BuildActiveSection(active);
            BuildAvailableSection(available);
        }

        // ────────────── SECTIONS ──────────────

        private void BuildDailySection(List<DailyMissionDto> missions) {
            if (dailyContent == null) return;

            // A null list and an empty list both show the empty label; otherwise the label is
            // hidden.
            bool empty = missions == null || missions.Count == 0;
            if (emptyDailyLabel != null) emptyDailyLabel.gameObject.SetActive(empty);
            if (empty) return;

            foreach (var m in missions) {
                var entry = SpawnEntry(dailyContent);
                // A null entry means the prefab is unassigned or lacks the component; SpawnEntry
                // has already logged it, and the mission is skipped.
                if (entry == null) continue;
                entry.SetupDaily(m, OnClaimClicked);
                _spawnedEntries.Add(entry.gameObject);
            }
        }

        private void BuildActiveSection(List<ActiveMissionDto> missions) {
            if (activeContent == null) return;

            bool empty = missions == null || missions.Count == 0;
            if (emptyActiveLabel != null) emptyActiveLabel.gameObject.SetActive(empty);
            if (empty) return;

            foreach (var m in missions) {
                var entry = SpawnEntry(activeContent);
                if (entry == null) continue;
                entry.SetupActive(m);
                _spawnedEntries.Add(entry.gameObject);
            }
        }

        private void BuildAvailableSection(List<AvailableMissionDto> missions) {
            if (availableContent == null) return;

            bool empty = missions == null || missions.Count == 0;
            if (emptyAvailableLabel != null) emptyAvailableLabel.gameObject.SetActive(empty);
            if (empty) return;

            foreach (var m in missions) {
                var entry = SpawnEntry(availableContent);
                if (entry == null) continue;
                entry.SetupAvailable(m, OnAcceptClicked);
                _spawnedEntries.Add(entry.gameObject);
            }
        }

        private MissionEntryUI SpawnEntry(Transform parent) {
            if (missionEntryPrefab == null) {
                UnityEngine.Debug.LogError("[MissionPanel] missionEntryPrefab ist NULL!", this);
                return null;
            }
            // Parents the new row under the section's content transform so it appears in that
            // list.
            var go = UnityEngine.Object.Instantiate(missionEntryPrefab, parent);
            var entry = go.GetComponent<MissionEntryUI>();
            // Logs with the instance as context so it can be selected from the console, then
            // returns null for the caller to skip.
            if (entry == null) {
                UnityEngine.Debug.LogError("[MissionPanel] missionEntryPrefab hat keine MissionEntryUI-Komponente!", go);
            }
            return entry;
        }

        private void ClearEntries() {
            foreach (var go in _spawnedEntries) {
                // The null check skips rows already destroyed elsewhere, since Unity reports
                // destroyed objects as null.
                if (go != null) UnityEngine.Object.Destroy(go);
            }
            _spawnedEntries.Clear();
        }

        private void SetLoading(bool loading) {
            if (loadingLabel != null) loadingLabel.gameObject.SetActive(loading);
        }

        // ────────────── BUTTON HANDLER ──────────────

        private async void OnClaimClicked(int dailyMissionId, MissionEntryUI entry) {
            // The button stays disabled for the whole request to prevent a double claim; it is
            // re-enabled only when the server reports an error.
            entry.SetInteractable(false);

            var result = await BackendAPI.ClaimDailyMissionAsync(dailyMissionId);

            // A non-empty error string means failure; the row is left claimable so the player can
            // try again.
            if (!string.IsNullOrEmpty(result.error)) {
                UnityEngine.Debug.LogWarning($"[MissionPanel] Claim fehlgeschlagen: {result.error}");
                entry.SetInteractable(true);
                return;
            }

            // GameSession aktualisieren
            var gs = GameSession.Instance;
            if (gs != null) {
                gs.AddCredits(result.rewardCredits);
                gs.AddExperience(result.rewardXp);
                // Only Tylonit is changed; the other three values are passed back as read so
                // SetResources keeps them.
                gs.SetResources(gs.MineralsFerro, gs.MineralsTylonite + result.rewardTylonit, gs.MineralsVoid, gs.NovaCoins);
            }

            // The row is marked claimed even when no GameSession exists to receive the rewards.
            entry.MarkClaimed();
            UnityEngine.Debug.Log($"[MissionPanel] Mission {dailyMissionId} beansprucht. " +
                $"+{result.rewardCredits} Credits, +{result.rewardXp} XP");
        }

        private async void OnAcceptClicked(int missionId, MissionEntryUI entry) {
            // Disabled for the duration of the request for the same reason as claiming.
            entry.SetInteractable(false);

            var result = await BackendAPI.AcceptMissionAsync(missionId);

            if (!string.IsNullOrEmpty(result.error)) {
                UnityEngine.Debug.LogWarning($"[MissionPanel] Annehmen fehlgeschlagen: {result.error}");
                entry.SetInteractable(true);
                return;
            }

            UnityEngine.Debug.Log($"[MissionPanel] Mission '{result.missionName}' angenommen (playerMissionId={result.playerMissionId})");
            // The row changes to the active look in place; it stays in the available section until
            // the next load.
            entry.MarkAccepted();

            // Aktive Missionen neu laden
            MissionManager.Instance?.LoadActiveMissions();
        }
    }
}
