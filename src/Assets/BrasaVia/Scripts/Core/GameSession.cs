/*
 * Holds the logged-in player's session state in one long-lived component. The first GameSession to
 * wake takes Instance and survives scene loads, and any later copy destroys its own GameObject.
 * Outside code writes it through the public setters and Set methods, and gameplay code uses
 * AddExperience, AddCredits and the quest item methods. Readers such as SkillStatService reach it
 * through Instance. XP changes go out as static events, and the sector key is mirrored into
 * PlayerPrefs. ClearSession returns everything to defaults on logout and uses ClearZoneSession for
 * the zone and docking part.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrasaVia.Core
{
    /// <summary>
    /// Sitzungszustand des eingeloggten Spielers: Identität, Fortschritt, Schiff, Ort,
    /// Quests, Skills, Buffs, Gruppe. Wird in der Boot-Szene erstellt (BootController)
    /// und über die Szenen-Grenzen gehalten (DontDestroyOnLoad).
    /// Befüllt von Login (AccountPanelController), ServerManager.LoadAsync/LoadSkillsAsync
    /// und den Gameplay-Systemen.
    /// </summary>
    public class GameSession : MonoBehaviour
    {
        /// <summary>
        /// Set by the first Awake and cleared only when that same instance is destroyed, so a
        /// destroyed duplicate never blanks it; while it is null, SkillStatService returns a
        /// multiplier of 1.
        /// </summary>
        public static GameSession Instance { get; private set; }

        /// <summary>XP geändert: (Fortschritt im Level, XP bis zum nächsten Level).</summary>
        public static event Action<long, long> OnXPChanged;

        /// <summary>Level-Aufstieg durch AddExperience (nicht beim Laden am Login).</summary>
        public static event Action<LevelUpData> OnLevelUp;

        /// <summary>
        /// Key read outside this class; the CurrentSectorKey setter is the only place here that
        /// writes or deletes it.
        /// </summary>
        private const string CurrentSectorPrefKey = "sc_current_sector";

        // ── Identität / Login ─────────────────────────────────────────────
        public string Token { get; set; }
        /// <summary>
        /// Derived from Token alone: null and empty both count as logged out, so ClearSession logs
        /// out by nulling Token.
        /// </summary>
        public bool IsLoggedIn => !string.IsNullOrEmpty(Token);
        public int UserId { get; set; }
        public string Username { get; set; }
        public bool TutorialDone { get; set; }
        public bool IsNewPlayer { get; set; }
        public int FactionId { get; set; }

        // ── Fortschritt / Wirtschaft ──────────────────────────────────────
        public int Level { get; private set; }
        /// <summary>
        /// Lifetime total that grows with every AddExperience but never decides level changes,
        /// which compare ExperienceProgress against ExperienceToNextLevel.
        /// </summary>
        public long Experience { get; private set; }
        /// <summary>
        /// XP earned inside the current level; after a level-up it holds only the carried-over
        /// surplus.
        /// </summary>
        public long ExperienceProgress { get; private set; }
        /// <summary>
        /// XP the current level needs; 0 turns off levelling in AddExperience, and a level-up
        /// leaves it unchanged, so it keeps the last value set through SetExperience.
        /// </summary>
        public long ExperienceToNextLevel { get; private set; }
        /// <summary>
        /// Publicly settable and left alone by AddExperience; only ClearSession resets it here.
        /// </summary>
        public long ExperienceSpent { get; set; }
        public long Credits { get; private set; }
        public int MineralsFerro { get; private set; }
        public int MineralsTylonite { get; private set; }
        public int MineralsVoid { get; private set; }
        public int NovaCoins { get; private set; }

        // ── Schiff ────────────────────────────────────────────────────────
        public float CurrentHP { get; private set; }
        public float MaxHP { get; private set; }
        public float CurrentEnergy { get; private set; }
        public float MaxEnergy { get; private set; }
        public int ActiveShipId { get; set; }
        public string CurrentShipName { get; set; }
        public string CurrentShipClass { get; set; }
        public string CurrentShipClassDisplay { get; set; }
        public int CargoCapacity { get; set; }
        /// <summary>
        /// Get-only collections are emptied in place by ClearSession, so references held elsewhere
        /// stay valid across a logout and simply see them empty.
        /// </summary>
        public List<WeaponLoadout> EquippedWeapons { get; } = new List<WeaponLoadout>();
        public List<ModuleLoadout> EquippedModules { get; } = new List<ModuleLoadout>();
        public Dictionary<int, int> ShipCargo { get; } = new Dictionary<int, int>();

        // ── Ort / Sektor ──────────────────────────────────────────────────
        private string _currentSectorKey;

        /// <summary>Aktueller Sektor. Wird zusätzlich in PlayerPrefs "sc_current_sector"
        /// abgelegt (gelesen von EnemySpawner und SectorAsteroidSpawner).</summary>
        public string CurrentSectorKey
        {
            get => _currentSectorKey;
            // Every assignment also updates PlayerPrefs so the stored key follows the field; null
            // or empty removes the key instead of storing an empty string.
            set
            {
                _currentSectorKey = value;
                if (string.IsNullOrEmpty(value))
                    PlayerPrefs.DeleteKey(CurrentSectorPrefKey); // Leser fallen auf ihren Standard zurück
                else
                    PlayerPrefs.SetString(CurrentSectorPrefKey, value);
            }
        }

        /// <summary>
        /// Starts as, and is reset to, the empty string, while the other sector strings reset to
        /// null.
        /// </summary>
        public string SpawnSectorId { get; set; } = "";
        public string LastSector { get; set; }
        public string LastSectorBeforeDocking { get; set; }
        public int TargetSectorId { get; set; }
        public float SpawnX { get; set; }
        public float SpawnY { get; set; }
        public float SpawnZ { get; set; }
        /// <summary>Letzte Position im Sektor; Vector3.zero = keine.</summary>
        public Vector3 LastPosition { get; set; }
        public float LastRotationY { get; set; }
        /// <summary>Spawn-Position nach dem Abdocken (einmalig, danach null).</summary>
        public Vector3? UndockPosition { get; set; }
        /// <summary>
        /// IsDocked and the two docked-station fields are reset together by ClearZoneSession.
        /// </summary>
        public bool IsDocked { get; set; }
        public string DockedStationKey { get; set; }
        public string DockedStationName { get; set; }
        /// <summary>Zone der Live-Verbindung; gesetzt vom ZoneClient beim Connect.</summary>
        public string ZoneId { get; set; }

        // ── Quests, Skills, Buffs, Gruppe ────────────────────────────────
        public List<ActiveQuest> CurrentQuests { get; } = new List<ActiveQuest>();
        public Dictionary<string, int> QuestItems { get; } = new Dictionary<string, int>();
        public List<SkillInfo> Skills { get; set; } = new List<SkillInfo>();
        public List<SkillTrainingTime> SkillTrainingTimes { get; set; } = new List<SkillTrainingTime>();
        public ActiveSkillTraining CurrentSkillTraining { get; set; }
        public List<ActiveBuff> ActiveBuffs { get; } = new List<ActiveBuff>();
        public List<GroupMember> CurrentGroupMembers { get; } = new List<GroupMember>();

        // =====================================================================
        //  Lifecycle
        // =====================================================================

        void Awake()
        {
            // Keeps the first instance: a later GameSession, such as another copy made from the
            // GameSession prefab, destroys its whole GameObject and leaves Instance and its data
            // untouched.
            if (Instance != null && Instance != this)
            {
                Debug.Log("[GameSession] Zweite Instanz gefunden – wird zerstört.");
                Destroy(gameObject);
                // Returning skips the Instance assignment and DontDestroyOnLoad for the copy that
                // is about to be destroyed.
                return;
            }
            Instance = this;
            // Moves the object out of the loaded scene so scene changes do not destroy it; session
            // data lives until the object is destroyed or the application ends.
            DontDestroyOnLoad(gameObject);
            Debug.Log("[GameSession] Initialisiert.");
        }

        void OnDestroy()
        {
            // The owner check keeps a destroyed duplicate from clearing the live instance's
            // reference.
            if (Instance == this) Instance = null;
        }

        // =====================================================================
        //  Fortschritt
        // =====================================================================

        /// <summary>Setzt das Level (Login/Laden) – löst kein OnLevelUp aus.</summary>
        public void SetLevel(int level)
        {
            // Only stores the value, so loading a level at login raises neither OnLevelUp nor
            // OnXPChanged.
            Level = level;
        }

        public void SetExperience(long total, long progress, long toNext)
        {
            Experience = total;
            ExperienceProgress = progress;
            ExperienceToNextLevel = toNext;
            // Reports progress within the level and its requirement, not the lifetime total;
            // ClearSession calls this, so listeners see 0 of 0 on logout.
            OnXPChanged?.Invoke(ExperienceProgress, ExperienceToNextLevel);
        }

        /// <summary>
        /// Fügt XP hinzu. Überschreitet der Fortschritt die XP bis zum nächsten Level,
        /// steigt das Level und der Überschuss wird übertragen. Die Anforderung des
        /// nächsten Levels kennt der Client nicht – ExperienceToNextLevel bleibt gleich.
        /// </summary>
        public void AddExperience(int amount)
        {
            // Captured before the loop so the level reached can be compared with the level the
            // call started at.
            int fromLevel = Level;

            Experience += amount;
            ExperienceProgress += amount;
            // Example: progress 80, requirement 100, amount 250 gives 330, then 230, 130 and 30
            // after three passes, raising Level by 3 because the requirement never changes; a
            // requirement of 0 skips the loop, which would otherwise subtract nothing forever.
            while (ExperienceToNextLevel > 0 && ExperienceProgress >= ExperienceToNextLevel)
            {
                ExperienceProgress -= ExperienceToNextLevel;
                Level++;
            }

            // Raised on every call, with or without a level-up.
            OnXPChanged?.Invoke(ExperienceProgress, ExperienceToNextLevel);

            // A single OnLevelUp per call even when several levels were gained; it carries the
            // start and final level, so in the example above a player at 5 gets FromLevel 5 and
            // ToLevel 8.
            if (Level > fromLevel)
            {
                Debug.Log($"[GameSession] Level-Aufstieg: {fromLevel} → {Level}");
                // Reward and unlock stay empty; only the rank label for the new level is filled
                // in.
                OnLevelUp?.Invoke(new LevelUpData
                {
                    FromLevel     = fromLevel,
                    ToLevel       = Level,
                    RewardCredits = 0,    // dem Client nicht bekannt
                    UnlockKey     = null,
                    Label         = BrasaVia.UI.ShipPanelOverview.GetRankName(Level),
                });
            }
        }

        public void SetCredits(long credits)
        {
            Credits = credits;
        }

        public void AddCredits(long delta)
        {
            // Adds the signed delta with no lower bound, so a negative delta subtracts.
            Credits += delta;
        }

        /// <summary>
        /// Replaces all four balances at once; there is no setter for a single resource.
        /// </summary>
        public void SetResources(int ferro, int tylonite, int voidCrystals, int novaCoins)
        {
            MineralsFerro = ferro;
            MineralsTylonite = tylonite;
            MineralsVoid = voidCrystals;
            NovaCoins = novaCoins;
        }

        // =====================================================================
        //  Schiff
        // =====================================================================

        public void SetHP(float current, float max)
        {
            // Stores both values as given without clamping current to max; ClearSession passes 0
            // for both.
            CurrentHP = current;
            MaxHP = max;
        }

        public void SetEnergy(float current, float max)
        {
            CurrentEnergy = current;
            MaxEnergy = max;
        }

        // =====================================================================
        //  Sektor / Quests
        // =====================================================================

        /// <summary>Sprungtore des geladenen Sektors: Gate-Name (objectKey) → ID des Ziel-Sektors; füllt der SectorLoader.</summary>
        public Dictionary<string, int> SectorGates { get; } = new Dictionary<string, int>();

        /// <summary>ID des Sektors, zu dem das Gate führt; 0 = nicht gefunden.</summary>
        public int GetTargetSector(string gateName) => SectorGates.TryGetValue(gateName, out int id) ? id : 0;

        /// <summary>
        /// TryGetValue leaves current at 0 for an unknown id, so the first call creates the entry:
        /// adding 3 and then 2 gives 5; count is added with its sign.
        /// </summary>
        public void AddQuestItem(string itemId, int count)
        {
            QuestItems.TryGetValue(itemId, out int current);
            QuestItems[itemId] = current + count;
        }

        public int GetQuestItemCount(string itemId)
        {
            // Unknown ids read as 0 instead of throwing.
            return QuestItems.TryGetValue(itemId, out int count) ? count : 0;
        }

        // =====================================================================
        //  Session-Verwaltung
        // =====================================================================

        /// <summary>Events neu auslösen, damit das HUD nach einem Szenenwechsel aktuell ist.</summary>
        public void RefreshAllEvents()
        {
            // Replays only OnXPChanged with the stored values; OnLevelUp is not replayed.
            OnXPChanged?.Invoke(ExperienceProgress, ExperienceToNextLevel);
        }

        /// <summary>Vollständiger Logout: alle Sitzungsdaten auf Standard.</summary>
        public void ClearSession()
        {
            // Token is nulled first, so IsLoggedIn is already false for listeners of the events
            // raised further down.
            Token = null;
            UserId = 0;
            Username = null;
            TutorialDone = false;
            IsNewPlayer = false;
            FactionId = 0;

            // Goes through the setters, so OnXPChanged fires once with 0 of 0 and listeners
            // update.
            SetLevel(0);
            ExperienceSpent = 0;
            SetExperience(0, 0, 0);
            SetCredits(0);
            SetResources(0, 0, 0, 0);

            SetHP(0f, 0f);
            SetEnergy(0f, 0f);
            ActiveShipId = 0;
            CurrentShipName = null;
            CurrentShipClass = null;
            CurrentShipClassDisplay = null;
            CargoCapacity = 0;
            EquippedWeapons.Clear();
            EquippedModules.Clear();
            ShipCargo.Clear();

            // Assigning null through the property also deletes the sector key from PlayerPrefs.
            CurrentSectorKey = null;
            SpawnSectorId = "";
            LastSector = null;
            TargetSectorId = 0;
            SpawnX = 0f;
            SpawnY = 0f;
            SpawnZ = 0f;
            LastPosition = Vector3.zero;
            LastRotationY = 0f;
            // Zone and docking fields are reset by ClearZoneSession, which logs its own line
            // before the logout line below.
            ClearZoneSession();

            CurrentQuests.Clear();
            QuestItems.Clear();
            // Skills and SkillTrainingTimes get new lists instead of Clear, so references to the
            // old lists keep their entries, while the other collections are cleared in place.
            Skills = new List<SkillInfo>();
            SkillTrainingTimes = new List<SkillTrainingTime>();
            CurrentSkillTraining = null;
            ActiveBuffs.Clear();
            CurrentGroupMembers.Clear();

            Debug.Log("[GameSession] Session gelöscht (Logout).");
        }

        /// <summary>Zone-Session zurücksetzen (Zone, Docking); Login bleibt erhalten.</summary>
        public void ClearZoneSession()
        {
            // Only zone and docking state is reset; token, progress, ship and the sector key are
            // kept.
            ZoneId = null;
            IsDocked = false;
            DockedStationKey = null;
            DockedStationName = null;
            LastSectorBeforeDocking = null;
            UndockPosition = null;

            Debug.Log("[GameSession] Zone-Session zurückgesetzt.");
        }


        // =====================================================================
        //  Verschachtelte Typen
        // =====================================================================

        public class WeaponLoadout
        {
            public int    SlotIndex;
            public int    WeaponTypeId;
            public string WeaponName;
            public string DisplayName;
            public string DamageType;
            public string WeaponClass;
            public string KeyBinding;
            public int    AmmoCurrent;
            public int    AmmoMax;
            public bool   IsEnabled;
            public int    FireGroup;
            public float  BaseDamage;
            public float  MaxRange;
            public float  FireRate;
            public float  ReloadSec;
            public float  PowerCost;
            public float  FiringArc;
            public float  OptimalRange;

            // Andere Namen für dieselben Werte (gelesen von WeaponSystem, ShipLoadoutPanel)
            public int  CurrentAmmo { get => AmmoCurrent; set => AmmoCurrent = value; }
            public int  MaxAmmo     { get => AmmoMax;     set => AmmoMax     = value; }
            public bool IsActive    { get => IsEnabled;   set => IsEnabled   = value; }
        }

        public class ModuleLoadout
        {
            public int    SlotIndex;
            public int    ModuleTypeId;
            public string ModuleName;
            public string ModuleType;
            public bool   IsPassive;
            public string KeyBinding;
            public float  CooldownRemaining;
            public float  CooldownMax;
        }

        public class ActiveQuest
        {
            public int    PlayerMissionId;
            public int    MissionId;
            public string MissionKey;
            public string Title;
            public string Description;
            public string NarrativeText;
            public int    CurrentProgress;
            public int    RequiredProgress;
            public List<QuestObjective> Objectives = new List<QuestObjective>();

            /// <summary>
            /// A RequiredProgress of 0 or less never counts as completed, whatever CurrentProgress
            /// is: 0 of 0 stays open, while 3 of 3 is done.
            /// </summary>
            public bool IsCompleted => RequiredProgress > 0 && CurrentProgress >= RequiredProgress;
        }

        public class QuestObjective
        {
            public bool   IsCompleted;
            public string Text;
        }

        public class ActiveBuff
        {
            public string   BuffKey;
            public string   Label;
            public string   IconKey;
            /// <summary>Anteil (0.1 = 10 %).</summary>
            public float    Value;
            /// <summary>UTC.</summary>
            public DateTime ExpiresAt;
        }

        public class ActiveSkillTraining
        {
            public int      PlayerSkillId;
            public int      SkillDefinitionId;
            public string   SkillName;
            public int      TargetLevel;
            /// <summary>UTC.</summary>
            public DateTime StartTime;
            /// <summary>UTC.</summary>
            public DateTime EndTime;

            /// <summary>
            /// Checked against the clock on every read, so it turns true without any call once
            /// EndTime passes.
            /// </summary>
            public bool IsComplete => DateTime.UtcNow >= EndTime;

            /// <summary>Fortschritt 0..1.</summary>
            public float Progress
            {
                get
                {
                    double total = (EndTime - StartTime).TotalSeconds;
                    // An empty or reversed span reports full progress instead of dividing by zero.
                    if (total <= 0) return 1f;
                    // Example: a 600 s span with 150 s elapsed gives 0.25; before StartTime it
                    // clamps to 0 and after EndTime to 1.
                    return Mathf.Clamp01((float)((DateTime.UtcNow - StartTime).TotalSeconds / total));
                }
            }
        }

        public class SkillInfo
        {
            public int      Id;
            public string   Name;
            public string   DisplayName;
            public string   Description;
            /// <summary>"weapons", "hull", "engine" oder "computer".</summary>
            public string   Category;
            /// <summary>0 = Wurzel-Skill.</summary>
            public int      ParentSkillId;
            public string   EffectDesc;
            public string   EffectStat;
            public float    EffectValue;
            public bool     EffectPositive;
            public int      MaxLevel;
            public int      SortOrder;
            public int      CurrentLevel;
            public bool     IsTraining;
            public int      XpInvested;
            /// <summary>UTC; DateTime.MinValue = kein Training.</summary>
            public DateTime TrainingFinishesAt;

            /// <summary>
            /// Negative once the finish time has passed, and a large negative span for the
            /// no-training value DateTime.MinValue.
            /// </summary>
            public TimeSpan TrainingRemaining => TrainingFinishesAt - DateTime.UtcNow;
            /// <summary>
            /// Compares levels only, so a skill with MaxLevel 0 counts as complete from the start.
            /// </summary>
            public bool IsComplete => CurrentLevel >= MaxLevel;
        }

        public class SkillTrainingTime
        {
            public int Level;
            public int TrainingSeconds;
            public int XpRequired;
        }

        public class GroupMember
        {
            public string     PlayerName;
            public int        Level;
            public int        CurrentHealth;
            public int        MaxHealth;
            public int        CurrentEnergy;
            public int        MaxEnergy;
            public GameObject GameObject;
        }

        public class LevelUpData
        {
            public int    FromLevel;
            public int    ToLevel;
            public long   RewardCredits;
            public string UnlockKey;
            /// <summary>Rangname zum neuen Level.</summary>
            public string Label;
        }
    }
}
