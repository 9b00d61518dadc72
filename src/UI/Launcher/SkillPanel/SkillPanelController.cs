/*
 * Shows the skill tree in four category lists and drives training through BackendAPI. When the
 * panel is first enabled, LoadSkillsAsync fetches every skill and the training-time table and
 * copies them into GameSession. BuildAllCategories then replaces the content children with one
 * prefab entry per skill, with roots first and their descendants following depth-first. Until that
 * load finishes, Start wires entries already placed in the scene to placeholder skill data, so
 * clicks still reach the popup. Clicking an entry opens the detail popup, whose train action calls
 * OnTrainClicked, and Update polls once per second to ask the server to complete a training that
 * has run out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TMPro;
using BrasaVia.Core;
using BrasaVia.Network;

namespace BrasaVia.UI
{
    /// <summary>
    /// Steuert das Skills-Panel.
    /// Lädt ALLE Skills einmalig beim Öffnen via GetSkillsAsync().
    /// Kategorien (Weaponry/Hull/Engine/Computer) sind statische Container-GameObjects,
    /// Skill-Einträge sind Prefab-basierte Instanzen.
    /// </summary>
    public class SkillPanelController : MonoBehaviour
    {
        [Header("Skill-Entry Prefab")]
        public GameObject skillEntryPrefab;

        [Header("Detail-Popup")]
        public SkillDetailPopup detailPopup;

        [Header("Scroll-Content-Bereiche")]
        public Transform weaponsContent;
        public Transform hullContent;
        public Transform engineContent;
        public Transform computerContent;

        [Header("Panel-Labels")]
        public TextMeshProUGUI trainingLabel;
        public TextMeshProUGUI loadingLabel;

        /// <summary>
        /// Every entry currently wired or spawned; refresh passes walk this list, so it is cleared
        /// whenever the content children are rebuilt.
        /// </summary>
        private readonly List<SkillEntryUI> _allEntries = new();
        /// <summary>
        /// Becomes true only after a load has applied its response; until then each OnEnable starts
        /// a load, and afterwards re-enabling only refreshes the label.
        /// </summary>
        private bool _loaded = false;
        /// <summary>
        /// Seconds accumulated since the last once-per-second tick in Update.
        /// </summary>
        private float _labelTimer = 0f;
        /// <summary>
        /// Set while a completion request is awaited, so the per-second poll does not send a second
        /// request for the same training.
        /// </summary>
        private bool _completing = false;

        private void Start()
        {
            // Unity calls OnEnable before Start on an active object, so the load has already begun
            // here; these scene entries stay wired until BuildAllCategories destroys them.
            ScanAndWireExistingEntries();
        }

        private void OnEnable()
        {
            if (!_loaded)
                LoadSkillsAsync();
            else
                RefreshTrainingLabel();
        }

        // ================================================================
        // EINTRÄGE VERDRAHTEN
        // Die Entries liegen direkt in den Content-Transforms.
        // Kategorie-Zuweisung: Transform-Referenz → Kategorie-String.
        // ================================================================
        private void ScanAndWireExistingEntries()
        {
            Debug.Log($"[SkillPanel] ScanAndWireExistingEntries – " +
                      $"weapons={weaponsContent?.name ?? "NULL"} " +
                      $"hull={hullContent?.name ?? "NULL"} " +
                      $"engine={engineContent?.name ?? "NULL"} " +
                      $"computer={computerContent?.name ?? "NULL"} " +
                      $"popup={detailPopup?.name ?? "NULL"}");

            // Each category adds the number of SkillEntryUI children it wired; a total of 0 means
            // no content was assigned or none held entries.
            int total = 0;
            total += WireContentEntries(weaponsContent,  "weapons");
            total += WireContentEntries(hullContent,      "hull");
            total += WireContentEntries(engineContent,    "engine");
            total += WireContentEntries(computerContent,  "computer");

            Debug.Log($"[SkillPanel] {total} Entries verdrahtet (0 = Content-Transforms nicht zugewiesen oder leer).");
        }

        /// <summary>Scannt alle direkten Kinder eines Content-Transforms und verdrahtet SkillEntryUI-Komponenten.</summary>
        private int WireContentEntries(Transform parent, string category)
        {
            if (parent == null) return 0;
            int count = 0;
            foreach (Transform child in parent)
            {
                SkillEntryUI entry = child.GetComponent<SkillEntryUI>();
                if (entry == null) continue;

                // Placeholder data: Id counts from 1 within each category, so the first entry of
                // every category gets Id 1 and ids repeat across categories; DisplayName reuses
                // the label text, falling back to the GameObject name.
                var dummySkill = new GameSession.SkillInfo
                {
                    Id           = count + 1,
                    DisplayName  = entry.nameText != null ? entry.nameText.text : child.name,
                    Description  = "",
                    Category     = category,
                    MaxLevel     = 10,
                    CurrentLevel = 0,
                    ParentSkillId = 0,
                };

                entry.WireCallback(dummySkill, OnSkillClicked);
                // The Contains check keeps a repeated scan from adding the same entry twice.
                if (!_allEntries.Contains(entry)) _allEntries.Add(entry);
                count++;
            }
            return count;
        }

        // ================================================================
        // DUMMY-SETUP (zum Testen)
        // Verdrahtet die vorhandenen Einträge mit Test-Daten.
        // ================================================================
        [ContextMenu("Dummy-Setup (Test)")]
        private void DummySetupExistingEntries()
        {
            // Runs from the inspector context menu; clearing first makes each run replace the list
            // instead of appending to it.
            _allEntries.Clear();
            WireDummyEntries(weaponsContent, "weapons");
            WireDummyEntries(hullContent,     "hull");
            WireDummyEntries(engineContent,   "engine");
            WireDummyEntries(computerContent, "computer");
            Debug.Log($"[SkillPanel] Dummy-Setup: {_allEntries.Count} Entries verdrahtet.");
        }

        private void WireDummyEntries(Transform parent, string category)
        {
            if (parent == null) return;
            int i = 0;
            foreach (Transform child in parent)
            {
                SkillEntryUI entry = child.GetComponent<SkillEntryUI>();
                if (entry == null) continue;
                
                // CurrentLevel cycles 0, 1, 2, 0 by child position (i % 3), so the fourth child
                // shows level 0 again; SortOrder follows child order.
                var dummySkill = new GameSession.SkillInfo
                {
                    Id              = i + 1,
                    DisplayName     = child.name,
                    Description     = $"Dummy-Beschreibung für {child.name}",
                    Category        = category,
                    EffectDesc      = "+1% Testeffekt pro Level",
                    EffectStat      = "test",
                    EffectValue     = 1f,
                    EffectPositive  = true,
                    MaxLevel        = 10,
                    CurrentLevel    = i % 3,
                    SortOrder       = i,
                    ParentSkillId   = 0,
                };
                
                // Every dummy entry is marked available at depth 0, so parent rules are not
                // exercised here.
                entry.Setup(dummySkill, true, 0, OnSkillClicked);
                _allEntries.Add(entry);
                i++;
            }
        }


        // ================================================================
        // SKILLS LADEN (EINMALIG)
        // ================================================================
        private async void LoadSkillsAsync()
        {
            SetLoading(true);

            // The call returns the skill list, the per-level training-time table and the server's
            // experience value as one tuple.
            var (skills, trainingTimes, serverExperience) = await BackendAPI.GetSkillsAsync();

            var gs = GameSession.Instance;
            // Without a GameSession the fetched data is dropped, but the steps below still run and
            // BuildCategory then returns without building. With local Experience 500 and server
            // experience 350, ExperienceSpent becomes 150; with local Experience 0 it is left
            // unchanged.
            if (gs != null)
            {
                // ExperienceSpent aus der Server-Experience ableiten, sofern lokal Experience vorhanden ist.
                if (gs.Experience > 0)
                    gs.ExperienceSpent = gs.Experience - serverExperience;

                // Replaces the whole skill list. An empty trainingFinishesAt becomes
                // DateTime.MinValue, and RoundtripKind keeps the kind carried by the ISO 8601
                // string, so a value ending in Z parses as UTC.
                gs.Skills = skills.Select(s => new GameSession.SkillInfo
                {
                    Id               = s.id,
                    Name             = s.name,
                    DisplayName      = s.displayName,
                    Description      = s.description,
                    Category         = s.category,
                    ParentSkillId    = s.parentSkillId,
                    EffectDesc       = s.effectDesc,
                    EffectStat       = s.effectStat,
                    EffectValue      = s.effectValue,
                    EffectPositive   = s.effectPositive,
                    MaxLevel         = s.maxLevel,
                    SortOrder        = s.sortOrder,
                    CurrentLevel     = s.currentLevel,
                    IsTraining       = s.isTraining,
                    TrainingFinishesAt = string.IsNullOrEmpty(s.trainingFinishesAt)
                        ? DateTime.MinValue
                        : DateTime.Parse(s.trainingFinishesAt, null,
                            System.Globalization.DateTimeStyles.RoundtripKind),
                    XpInvested       = s.xpInvested,
                }).ToList();

                // TrainingTimes vom Server in GameSession übernehmen.
                gs.SkillTrainingTimes = trainingTimes.Select(t => new GameSession.SkillTrainingTime
                {
                    Level           = t.level,
                    TrainingSeconds = t.trainingSeconds,
                    XpRequired      = t.xpRequired,
                }).ToList();
            }

            // The loading label is hidden and _loaded set even when no GameSession was present.
            SetLoading(false);
            _loaded = true;

            // Entries are rebuilt from GameSession.Skills, which replaces the placeholder entries
            // wired in Start.
            BuildAllCategories();
            RefreshTrainingLabel();
        }

        // ================================================================
        // KATEGORIEN BAUEN
        // ================================================================
        /// <summary>
        /// Baut alle vier Skill-Kategorien neu aus den Skills der GameSession auf.
        /// </summary>
        private void BuildAllCategories()
        {
            // The list is cleared before rebuilding because BuildCategory destroys the old
            // children, and Unity's Destroy only takes effect at the end of the frame.
            _allEntries.Clear();
            BuildCategory("weapons",  weaponsContent);
            BuildCategory("hull",     hullContent);
            BuildCategory("engine",   engineContent);
            BuildCategory("computer", computerContent);
        }

        private void BuildCategory(string category, Transform parent)
        {
            // With the content or the prefab missing, nothing is destroyed or built, so the old
            // children stay in place.
            if (parent == null || skillEntryPrefab == null) return;

            var gs = GameSession.Instance;
            if (gs == null) return;

            // Vorhandene Einträge entfernen
            foreach (Transform child in parent)
                Destroy(child.gameObject);

            // Only root skills (ParentSkillId 0) start the walk, ordered by SortOrder; SpawnEntry
            // adds their descendants. For roots A (SortOrder 0) and D (SortOrder 1), where A has
            // children B (SortOrder 1) and C (SortOrder 0), the order is A, C, B, D.
            var skillsInCat = gs.Skills
                .Where(s => s.Category == category && s.ParentSkillId == 0)
                .OrderBy(s => s.SortOrder)
                .ToList();

            foreach (var skill in skillsInCat)
                SpawnEntry(parent, skill, gs, depth: 0);
        }

        /// <summary>Erstellt einen SkillEntry und sucht rekursiv nach Kind-Skills.</summary>
        private void SpawnEntry(Transform parent, GameSession.SkillInfo skill,
                                GameSession gs, int depth)
        {
            if (skillEntryPrefab == null) return;

            // Every skill is instantiated directly under the category content, so the tree becomes
            // one flat list and only depth records nesting; a child lands in its parent's category
            // whatever its own Category says.
            var go    = Instantiate(skillEntryPrefab, parent);
            var entry = go.GetComponent<SkillEntryUI>();
            // A prefab without SkillEntryUI leaves the instance in place but unwired, and that
            // skill's children are not spawned.
            if (entry == null) return;

            // Root-Skills (ParentSkillId == 0) immer verfügbar, Kind-Skills nur wenn Eltern-Skill investiert
            bool available = skill.ParentSkillId == 0
                || gs.Skills.Any(s => s.Id == skill.ParentSkillId && s.CurrentLevel >= 1);

            // OnSkillClicked is passed as the click callback, so every spawned entry opens the
            // shared detail popup.
            entry.Setup(skill, available, depth, OnSkillClicked);
            _allEntries.Add(entry);

            // Kinder des Skills rekursiv anlegen
            var children = gs.Skills
                .Where(s => s.ParentSkillId == skill.Id)
                .OrderBy(s => s.SortOrder)
                .ToList();

            // Children are spawned right after their parent, each one level deeper.
            foreach (var child in children)
                SpawnEntry(parent, child, gs, depth + 1);
        }

        // ================================================================
        // KLICK AUF SKILL
        // ================================================================
        private void OnSkillClicked(GameSession.SkillInfo skill)
        {
            Debug.Log($"[SkillPanel] OnSkillClicked: {skill.DisplayName} | detailPopup={(detailPopup != null ? detailPopup.name : "NULL")}");

            if (detailPopup == null)
            {
                Debug.LogError("[SkillPanel] detailPopup ist NULL – bitte im Inspector zuweisen!", this);
                return;
            }

            var gs = GameSession.Instance;

            // Availability is recomputed at click time from current levels, so a parent that
            // finished training after the build unlocks the child here; without a GameSession a
            // child skill counts as unavailable.
            bool parentOk = skill.ParentSkillId == 0
                || gs?.Skills?.Any(s => s.Id == skill.ParentSkillId && s.CurrentLevel >= 1) == true;

            // OnTrainClicked is handed to the popup as the train action for this skill.
            detailPopup?.Show(skill, parentOk, OnTrainClicked);
        }

        // ================================================================
        // TRAINING STARTEN
        // ================================================================
        private async void OnTrainClicked(GameSession.SkillInfo skill)
        {
            // The request is sent for the clicked skill. If an error string comes back, nothing
            // local changes and only a warning is logged.
            var result = await BackendAPI.TrainSkillAsync(skill.Id);

            if (!string.IsNullOrEmpty(result.error))
            {
                Debug.LogWarning($"[SkillPanel] Training fehlgeschlagen: {result.error}");
                return;
            }

            // Skill in GameSession aktualisieren (Training ist aktiv)
            skill.IsTraining         = true;
            // The end time is computed locally from the returned duration: 90 training seconds
            // give a finish 90 seconds after now, shown as 1m 30s. The skill object is changed in
            // place, so every holder of this instance sees the training.
            skill.TrainingFinishesAt = DateTime.UtcNow.AddSeconds(result.trainingSeconds);

            // GameSession.Experience wird hier NICHT lokal verändert,
            // die Kosten werden nur in ExperienceSpent verbucht.
            var gs = GameSession.Instance;
            // Experience keeps the server value and the cost is only added to ExperienceSpent;
            // CurrentSkillTraining records the target level and the local start and end times.
            if (gs != null)
            {
                // Kosten als "verbraucht" markieren – Experience bleibt Server-Wert
                gs.ExperienceSpent += result.xpCost;

                // Training-Info in GameSession.CurrentSkillTraining ablegen.
                gs.CurrentSkillTraining = new GameSession.ActiveSkillTraining
                {
                    SkillDefinitionId = skill.Id,
                    SkillName         = skill.DisplayName,
                    TargetLevel       = result.trainToLevel,
                    StartTime         = DateTime.UtcNow,
                    EndTime           = skill.TrainingFinishesAt,
                };
            }

            // Alle Einträge neu rendern
            RefreshAllEntries();
            // The entries and label refresh right away instead of waiting for the next Update
            // tick.
            RefreshTrainingLabel();

            // Popup aktualisieren falls noch offen
            detailPopup?.RefreshCurrentSkill();
        }

        // ================================================================
        // ALLE ENTRIES REFRESHEN (nach Training-Start/Ende)
        // ================================================================
        private void RefreshAllEntries()
        {
            // Entries are refreshed in place, not destroyed and respawned.
            foreach (var entry in _allEntries)
                entry.RefreshState();
        }

        // ================================================================
        // TRAINING-LABEL UPDATEN
        // ================================================================
        private void RefreshTrainingLabel()
        {
            if (trainingLabel == null) return;

            var gs = GameSession.Instance;
            // Only the first skill flagged IsTraining is shown; without a GameSession the result
            // is null and the idle text appears.
            var training = gs?.Skills.FirstOrDefault(s => s.IsTraining);

            if (training == null)
            {
                trainingLabel.text = "Kein Training aktiv";
                return;
            }

            var remaining = training.TrainingRemaining;
            // A remaining time of zero or less shows the completed text until
            // CheckTrainingComplete clears IsTraining.
            trainingLabel.text = remaining.TotalSeconds > 0
                ? $"Training: {training.DisplayName} — {FormatTime(remaining)}"
                : $"Training: {training.DisplayName} — Abgeschlossen!";
        }

        // ================================================================
        // HELPERS
        // ================================================================
        private void SetLoading(bool loading)
        {
            if (loadingLabel != null)
                loadingLabel.gameObject.SetActive(loading);
        }

        private static string FormatTime(TimeSpan t)
        {
            // Examples: 3725 seconds gives 1h 02m, 90 seconds gives 1m 30s, and 45 seconds gives
            // 45s. Hours come from TotalHours, so 26 hours shows as 26h rather than days.
            if (t.TotalHours >= 1)
                return $"{(int)t.TotalHours}h {t.Minutes:D2}m";
            if (t.TotalMinutes >= 1)
                return $"{t.Minutes}m {t.Seconds:D2}s";
            return $"{t.Seconds}s";
        }

        // Countdown aktualisieren jede Sekunde
        private void Update()
        {
            // Nothing ticks before the first load has applied its data.
            if (!gameObject.activeSelf || !_loaded) return;

            _labelTimer += Time.deltaTime;
            if (_labelTimer >= 1f)
            {
                // The timer is reset to zero rather than reduced by one second, so the leftover
                // fraction is dropped and ticks come every second or slightly later.
                _labelTimer = 0f;
                RefreshTrainingLabel();

                // Training abgeschlossen → Skill-Level anwenden
                CheckTrainingComplete();
            }
        }

        private async void CheckTrainingComplete()
        {
            var gs = GameSession.Instance;
            if (gs == null) return;

            // Looks for a training whose remaining time has run out; if there is none, or a
            // request is already awaited, nothing happens.
            var training = gs.Skills.FirstOrDefault(s => s.IsTraining && s.TrainingRemaining.TotalSeconds <= 0);
            if (training == null || _completing) return;

            _completing = true;
            var result = await BackendAPI.CompleteSkillAsync(training.Id);
            // The guard is released before the error check, so after a failed request the same
            // training is requested again on the next tick.
            _completing = false;
            if (!string.IsNullOrEmpty(result.error)) return;

            // Skill-Level erhöhen
            training.IsTraining   = false;
            // The new level is taken from the server's reply, not from adding one locally.
            training.CurrentLevel = result.newLevel;

            // Training-Info aus GameSession entfernen
            gs.CurrentSkillTraining = null;

            RefreshAllEntries();
            RefreshTrainingLabel();
        }
    }
}
