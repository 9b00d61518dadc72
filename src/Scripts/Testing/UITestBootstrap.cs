/*
 * Fills a GameSession with values from the inspector so the HUD can be tried without a server
 * login. Awake takes the existing GameSession.Instance or creates a new one on its own GameObject,
 * then ApplyToSession copies the player data, stats, weapons, quests, buffs and optional skill
 * training into it. After that, Update pushes HP, energy and XP edits to the session every frame
 * and keeps skill training in line with its toggle. Each trigger bool, once set, sends one message
 * to StatusTickerUI and then resets itself. TestWeapon, TestQuest and TestBuff are serializable
 * rows that make up the editable inspector lists.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BrasaVia.Core;

namespace BrasaVia.UI
{
    /// <summary>
    /// Test/Debug-Helper: Befüllt GameSession mit Beispiel-Daten ohne Server-Login.
    /// In der Unity-Editor-Szene hinzufügen und im Inspector Felder ausfüllen.
    /// Nach Play-Press landet alles mit den eingetragenen Werten in den UIs.
    ///
    /// Setup:
    ///  1. Neues GameObject "UITestBootstrap" in der Gameplay-Szene anlegen
    ///  2. Dieses Script als Komponente anhängen
    ///  3. Werte im Inspector eintragen
    ///  4. Play → alle HUD-Elemente zeigen die Testdaten
    /// </summary>
    public class UITestBootstrap : MonoBehaviour
    {
        [Header("Spieler")]
        public string username   = "TestPilot";
        public int    level      = 12;
        public int    factionId  = 1;

        [Header("HP / Schild")]
        [Range(0, 2000)] public float currentHP    = 850f;
        [Range(0, 2000)] public float maxHP        = 1000f;
        [Range(0, 1500)] public float currentEnergy = 420f;
        [Range(0, 1500)] public float maxEnergy    = 600f;

        [Header("XP")]
        [Range(0, 50000)] public int experience       = 1250;
        /// <summary>
        /// The lower bound of 100 stops the inspector from setting the XP needed for the next level
        /// to zero.
        /// </summary>
        [Range(100, 50000)] public int experienceToNext = 2000;

        [Header("Skill-Training (leer lassen = kein Training)")]
        public bool   skillTrainingActive  = false;
        public string skillName            = "Bergbau";
        [Range(1, 10)]  public int skillTargetLevel = 3;
        [Tooltip("Verbleibende Trainingszeit in Minuten")]
        [Range(1, 600)] public float skillRemainingMinutes = 263;

        [Header("Waffen-Loadout")]
        public List<TestWeapon> testWeapons = new()
        {
            new TestWeapon { name = "Railgun Mk2",     ammo = 80, ammoMax = 100, enabled = true  },
            new TestWeapon { name = "Missile Cluster",  ammo = 12, ammoMax = 20,  enabled = true  },
            new TestWeapon { name = "Mining Laser",     ammo = 0,  ammoMax = 0,   enabled = false },
        };

        [Header("Aktive Quests")]
        public List<TestQuest> testQuests = new()
        {
            new TestQuest { title = "Piraten eliminieren",  current = 7,  required = 10 },
            new TestQuest { title = "Erz abliefern",        current = 38, required = 50 },
        };

        [Header("Aktive Buffs")]
        public List<TestBuff> testBuffs = new()
        {
            new TestBuff { label = "Bergbau-Boost",  iconKey = "mining_boost",  valuePct = 10, durationMinutes = 60 },
            new TestBuff { label = "XP-Boost",       iconKey = "xp_boost",      valuePct = 15, durationMinutes = 120 },
        };

        [Header("Status-Ticker Test (im Playmode drücken)")]
        public bool triggerOutpostEvent  = false;
        public bool triggerMiningEvent   = false;
        public bool triggerPvPEvent      = false;
        public bool triggerSystemEvent   = false;

        /// <summary>
        /// This holds either the scene's existing GameSession or the one created in Awake, and
        /// every later write goes through it.
        /// </summary>
        GameSession _session;

        void Awake()
        {
            if (GameSession.Instance == null)
            {
                var go = new GameObject("[TestGameSession]");
                // The session is created only when no instance exists, so a real session already
                // present is overwritten by the test values rather than replaced.
                _session = go.AddComponent<GameSession>();
            }
            else
            {
                _session = GameSession.Instance;
            }

            // This runs in Awake, so the session is filled before Start runs on objects loaded
            // with the scene.
            ApplyToSession();
        }

        void Update()
        {
            // Live-Update HP/Energy wenn im Inspector geändert
            if (_session != null)
            {
                // SetHP and SetEnergy are called every frame with the inspector maximum. If the
                // inspector currentHP is 500 while the session holds 850, the values differ and
                // 500 is passed.
                _session.SetHP(_session.CurrentHP != currentHP || _session.MaxHP != maxHP
                    ? currentHP : _session.CurrentHP, maxHP);
                _session.SetEnergy(_session.CurrentEnergy != currentEnergy || _session.MaxEnergy != maxEnergy
                    ? currentEnergy : _session.CurrentEnergy, maxEnergy);

                // The inspector experience value is passed as the first two arguments, the same as
                // in ApplyToSession. It is sent only when a value differs from the session.
                if (_session.Experience != experience || _session.ExperienceToNextLevel != experienceToNext)
                    _session.SetExperience(experience, experience, experienceToNext);
            }

            // Skill-Training starten oder entfernen je nach Inspector-Schalter
            if (_session != null && skillTrainingActive)
            {
                // Training restarts with the full remaining time whenever it is missing or
                // complete. While the toggle stays on, a finished training is replaced by a new
                // one.
                if (_session.CurrentSkillTraining == null || _session.CurrentSkillTraining.IsComplete)
                {
                    StartSkillTraining();
                }
            }
            else if (_session != null && !skillTrainingActive)
            {
                // With the toggle off, this clears the training every frame, including any
                // training set by other code.
                _session.CurrentSkillTraining = null;
            }

            // Status-Ticker Trigger
            if (triggerOutpostEvent)
            {
                // The flag is reset before the event fires, so one tick in the inspector produces
                // exactly one ticker message.
                triggerOutpostEvent = false;
                FireOutpostEvent();
            }
            if (triggerMiningEvent)
            {
                triggerMiningEvent = false;
                FireMiningEvent();
            }
            if (triggerPvPEvent)
            {
                triggerPvPEvent = false;
                FirePvPEvent();
            }
            if (triggerSystemEvent)
            {
                triggerSystemEvent = false;
                FireSystemEvent();
            }
        }

        void ApplyToSession()
        {
            if (_session == null) return;

            _session.Username = username;
            _session.FactionId = factionId;
            _session.SetLevel(level);
            _session.SetHP(currentHP, maxHP);
            _session.SetEnergy(currentEnergy, maxEnergy);
            // The lists below are cleared before refilling, so weapons, quests and buffs already
            // in the session are replaced, not merged.
            _session.SetExperience(experience, experience, experienceToNext);

            // Waffen
            _session.EquippedWeapons.Clear();
            // The slot index comes from the list position, and the inspector name fills both
            // WeaponName and DisplayName.
            for (int i = 0; i < testWeapons.Count; i++)
            {
                var tw = testWeapons[i];
                _session.EquippedWeapons.Add(new GameSession.WeaponLoadout
                {
                    SlotIndex  = i,
                    WeaponName = tw.name,
                    DisplayName = tw.name,
                    AmmoCurrent = tw.ammo,
                    AmmoMax     = tw.ammoMax,
                    IsEnabled   = tw.enabled,
                });
            }

            // Quests
            _session.CurrentQuests.Clear();
            for (int i = 0; i < testQuests.Count; i++)
            {
                var tq = testQuests[i];
                // The IDs are 1-based and the key is 0-based. The second row, for example, gets
                // PlayerMissionId 2, MissionId 2 and MissionKey "test_quest_1".
                _session.CurrentQuests.Add(new GameSession.ActiveQuest
                {
                    PlayerMissionId   = i + 1,
                    MissionId         = i + 1,
                    MissionKey        = $"test_quest_{i}",
                    Title             = tq.title,
                    Description       = tq.title,
                    CurrentProgress   = tq.current,
                    RequiredProgress  = tq.required,
                });
            }

            // Buffs
            _session.ActiveBuffs.Clear();
            foreach (var tb in testBuffs)
            {
                // The percentage becomes a fraction, so 15 becomes 0.15. ExpiresAt is set once,
                // here in UTC, so buffs count down from Awake and are not refreshed in Update.
                _session.ActiveBuffs.Add(new GameSession.ActiveBuff
                {
                    BuffKey   = tb.iconKey,
                    Label     = tb.label,
                    IconKey   = tb.iconKey,
                    Value     = tb.valuePct / 100f,
                    ExpiresAt = DateTime.UtcNow.AddMinutes(tb.durationMinutes),
                });
            }

            // Skill-Training
            if (skillTrainingActive)
            {
                // Update also starts training whenever the toggle is on and none is running. This
                // call makes it present from Awake onward.
                StartSkillTraining();
            }
        }

        void StartSkillTraining()
        {
            if (_session == null) return;

            var now = DateTime.UtcNow;
            // StartTime is set one minute in the past so the training already shows progress. With
            // the default 263 minutes, EndTime lies 4 h 23 min ahead.
            _session.CurrentSkillTraining = new GameSession.ActiveSkillTraining
            {
                PlayerSkillId    = 1,
                SkillDefinitionId = 1,
                SkillName        = skillName,
                TargetLevel      = skillTargetLevel,
                StartTime        = now.AddMinutes(-1),
                EndTime          = now.AddMinutes(skillRemainingMinutes),
            };
        }

        // ── Status-Ticker Demo ──────────────────────────

        static void FireOutpostEvent()
        {
            // Each Fire method checks the singleton on its own and only logs a warning when it is
            // missing, so a trigger used without a ticker in the scene is simply consumed.
            if (StatusTickerUI.Instance == null)
            {
                Debug.LogWarning("[UITest] StatusTickerUI.Instance ist null");
                return;
            }
            StatusTickerUI.Instance.ShowOutpostEvent("Außenposten KALIDOR-7 wird angegriffen!");
        }

        static void FireMiningEvent()
        {
            if (StatusTickerUI.Instance == null)
            {
                Debug.LogWarning("[UITest] StatusTickerUI.Instance ist null");
                return;
            }
            StatusTickerUI.Instance.ShowMiningEvent("Bergbauschiff [TYR-3] steht unter Beschuss!");
        }

        static void FirePvPEvent()
        {
            if (StatusTickerUI.Instance == null)
            {
                Debug.LogWarning("[UITest] StatusTickerUI.Instance ist null");
                return;
            }
            StatusTickerUI.Instance.ShowPvPEvent("PvP-Konflikt in Sektor CALIBAAN ausgebrochen!");
        }

        static void FireSystemEvent()
        {
            if (StatusTickerUI.Instance == null)
            {
                Debug.LogWarning("[UITest] StatusTickerUI.Instance ist null");
                return;
            }
            StatusTickerUI.Instance.ShowSystemEvent("Wartungsarbeiten abgeschlossen. Server stabil.");
        }
    }

    [Serializable]
    public class TestWeapon
    {
        public string name    = "";
        public int    ammo    = 0;
        /// <summary>
        /// An ammoMax of 0 is used in the default list for a weapon without ammunition, the
        /// disabled Mining Laser.
        /// </summary>
        public int    ammoMax = 0;
        public bool   enabled = true;
    }

    [Serializable]
    public class TestQuest
    {
        public string title    = "";
        public int    current  = 0;
        public int    required = 10;
    }

    [Serializable]
    public class TestBuff
    {
        public string label           = "";
        public string iconKey         = "";
        /// <summary>
        /// Because ApplyToSession divides by 100, this range maps to a buff value from -1.0 to 2.0.
        /// </summary>
        [Range(-100, 200)] public int valuePct = 10;
        public float  durationMinutes = 60;
    }
}
