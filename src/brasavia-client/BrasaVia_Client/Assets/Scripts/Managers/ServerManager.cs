// ServerManager.cs — SC: Serverseitige GamePersistence (ersetzt PlayerPrefs).
// Datenkontrolle liegt beim Server: alle Spielstände werden serverseitig gespeichert.
// Client lädt beim Login PlayerDto von GET /api/player/load,
// speichert per POST /api/player/save.

using System;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace BrasaVia.Managers
{
    /// <summary>
    /// Serverseitige Persistenz. Alle Spielstände liegen auf dem Server.
    /// Client ist "dumm" — Server ist maßgebend.
    /// </summary>
    public static class ServerManager
    {
        /// <summary>
        /// Read on every request, so a changed "sc_auth_url" preference takes effect on the next
        /// save or load without a restart.
        /// </summary>
        private static string BaseUrl => PlayerPrefs.GetString("sc_auth_url", "https://auth.aldelin.de");

        // =====================================================================
        //  SPEICHERN
        // =====================================================================

        /// <summary>
        /// Speichert Position, HP, Energy, Waffen-State und Cargo auf dem Server.
        /// </summary>
        public static async Task<bool> SaveAsync()
        {
            var session = Core.GameSession.Instance;
            // With no session or no token, nothing is sent and the caller receives false, so
            // auto-save simply skips.
            if (session == null || string.IsNullOrEmpty(session.Token))
                return false;

            // The JSON is built by hand instead of with JsonUtility. Each weapon contributes only
            // its slot and current ammo, for example {"slotIndex":1,"ammoCurrent":40}.
            var weapons = new System.Collections.Generic.List<string>();
            foreach (var wp in session.EquippedWeapons)
                weapons.Add($"{{\"slotIndex\":{wp.SlotIndex},\"ammoCurrent\":{wp.AmmoCurrent}}}");

            var cargo = new System.Collections.Generic.List<string>();
            // Each dictionary entry becomes one object, so a cargo with minerals 2→15 and 5→3
            // becomes [{"mineralId":2,"quantity":15},{"mineralId":5,"quantity":3}].
            foreach (var kv in session.ShipCargo)
                cargo.Add($"{{\"mineralId\":{kv.Key},\"quantity\":{kv.Value}}}");

            var pos = session.LastPosition;
            // Floats use "R" with InvariantCulture so that a German locale cannot write a decimal
            // comma, which would make the JSON invalid. HP and energy are truncated by the int
            // casts, so 99.7 is sent as 99. Only sectorKey is escaped, because it is the only
            // quoted string value.
            string body =
                "{" +
                $"\"sectorKey\":\"{EscapeJson(session.SpawnSectorId)}\"," +
                $"\"posX\":{pos.x.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}," +
                $"\"posY\":{pos.y.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}," +
                $"\"posZ\":{pos.z.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}," +
                $"\"rotY\":{session.LastRotationY.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}," +
                $"\"hullCurrent\":{(int)session.CurrentHP}," +
                $"\"energyCurrent\":{(int)session.CurrentEnergy}," +
                $"\"weapons\":[{string.Join(",", weapons)}]," +
                $"\"cargo\":[{string.Join(",", cargo)}]" +
                "}";

            // The result of the save is exactly the HTTP success of this POST; the response body
            // is not read.
            return await PostAsync(BaseUrl + "/api/player/save", session.Token, body);
        }

        // =====================================================================
        //  LADEN — nach Login / bei Spielstart
        // =====================================================================

        /// <summary>
        /// Lädt den gesamten PlayerDto vom Server und schreibt ihn in GameSession.
        /// </summary>
        public static async Task<bool> LoadAsync()
        {
            var gs = Core.GameSession.Instance;
            // Loading needs a token from an earlier login, which means this runs after
            // authentication.
            if (gs == null || string.IsNullOrEmpty(gs.Token)) return false;

            // "using" disposes the request when the method returns, on every exit path including
            // the early false returns.
            using var req = UnityWebRequest.Get(BaseUrl + "/api/player/load");
            req.SetRequestHeader("Authorization", "Bearer " + gs.Token);
            // UnityWebRequest.timeout is given in seconds.
            req.timeout = 10;

            // Polls completion once per Task.Yield instead of blocking, so the Unity main thread
            // keeps running while the request is in flight.
            var op = req.SendWebRequest();
            while (!op.isDone) await Task.Yield();

            // Network, HTTP and other errors all end here with false, and GameSession is left
            // untouched.
            if (req.result != UnityWebRequest.Result.Success)
            {
                Debug.LogWarning("[ServerManager] Load fehlgeschlagen: " + req.error);
                return false;
            }

            // Typsichere Deserialisierung
            var dto = JsonUtility.FromJson<PlayerLoadResponse>(req.downloadHandler.text);
            // Everything below writes into GameSession, so a missing DTO must stop here, before
            // any partial overwrite.
            if (dto == null) return false;

            // --- Identität ---
            gs.UserId      = dto.userId;
            gs.Username    = dto.username;
            gs.FactionId   = dto.factionId;
            gs.TutorialDone = dto.tutorialDone;

            // --- Spawn-Ort + Position ---
            var loadedSpawn = string.IsNullOrEmpty(dto.lastSectorId) ? "alpha-prime" : dto.lastSectorId;
            // SpawnSectorId and LastSector get the same value; an empty or null lastSectorId from
            // the server falls back to "alpha-prime".
            gs.SpawnSectorId = loadedSpawn;
            gs.LastSector    = loadedSpawn;
            gs.SpawnX        = dto.posX;
            gs.SpawnY        = dto.posY;
            gs.SpawnZ        = dto.posZ;
            gs.LastRotationY = dto.rotY;
            gs.ExperienceSpent = dto.experienceSpent;

            // --- Spielerfortschritt ---
            gs.SetLevel(dto.level);
            // A non-positive experienceToNext is replaced by 1000, so 0 becomes 1000 and
            // gs.SetExperience never receives zero as the span to the next level.
            gs.SetExperience(dto.experience, dto.experienceProgress,
                             dto.experienceToNext > 0 ? dto.experienceToNext : 1000);
            gs.SetCredits(dto.credits);
            // The argument order is ferro, tylonite, void and then novaCoins, so a reorder must
            // match the signature of SetResources.
            gs.SetResources(dto.mineralsFerro, dto.mineralsTylonite, dto.mineralsVoid, dto.novaCoins);

            // --- Aktives Schiff ---
            if (dto.activeShip != null)
            {
                // This block runs only when activeShip is present; otherwise the ship name, class,
                // cargo capacity, HP and energy keep their earlier session values.
                gs.ActiveShipId       = dto.activeShip.shipId;
                gs.CurrentShipName    = dto.activeShip.shipName;
                gs.CurrentShipClass   = dto.activeShip.className;
                // An empty classDisplayName falls back to the internal className, so the UI always
                // has some class text.
                gs.CurrentShipClassDisplay = !string.IsNullOrEmpty(dto.activeShip.classDisplayName)
                                             ? dto.activeShip.classDisplayName : dto.activeShip.className;
                gs.CargoCapacity      = dto.activeShip.cargoCapacity;
                gs.SetHP(dto.activeShip.hullCurrent, dto.activeShip.hullMax);
                gs.SetEnergy(dto.activeShip.energyCurrent, dto.activeShip.energyMax);
            }

            // --- Waffen ---
            gs.EquippedWeapons.Clear();
            // Clearing before the null check means a missing weapons array leaves an empty loadout
            // rather than stale weapons.
            if (dto.weapons != null)
                foreach (var wp in dto.weapons)
                    gs.EquippedWeapons.Add(new Core.GameSession.WeaponLoadout {
                        SlotIndex    = wp.slotIndex,
                        WeaponTypeId = wp.weaponTypeId,
                        WeaponName   = wp.weaponTypeName,
                        DisplayName  = wp.weaponDisplayName,
                        DamageType   = wp.damageType,
                        WeaponClass  = wp.weaponClass,
                        AmmoCurrent  = wp.ammoCurrent,
                        AmmoMax      = wp.ammoMax,
                        IsEnabled    = wp.isEnabled,
                        FireGroup    = wp.fireGroup,
                        // Werte aus DB (weapon_types) — treibendes System:
                        BaseDamage   = wp.baseDamage,
                        MaxRange     = wp.maxRange,
                        FireRate     = wp.fireRate,
                        ReloadSec    = wp.reloadSec,
                        PowerCost    = wp.powerCost,
                        FiringArc    = wp.firingArc,
                        OptimalRange = wp.optimalRange
                    });

            // --- Module (Rüstung/Slots) ---
            gs.EquippedModules.Clear();
            // Same pattern as the weapons: clear first, then rebuild, so the server list fully
            // replaces the local modules.
            if (dto.modules != null)
                foreach (var mod in dto.modules)
                    gs.EquippedModules.Add(new Core.GameSession.ModuleLoadout {
                        SlotIndex     = mod.slotIndex,
                        ModuleTypeId  = mod.moduleId,
                        ModuleName    = mod.moduleName,
                        ModuleType    = mod.moduleType
                    });

            // --- Cargo ---
            gs.ShipCargo.Clear();
            // Keyed by mineralId, so a duplicate mineral in the response keeps the last quantity
            // instead of adding the two together.
            if (dto.cargo != null)
                foreach (var c in dto.cargo)
                    gs.ShipCargo[c.mineralId] = c.quantity;

            // --- Quests ---
            gs.CurrentQuests.Clear();
            // Quests are rebuilt from scratch, so a quest missing from the response disappears
            // locally.
            if (dto.quests != null)
                foreach (var q in dto.quests)
                    gs.CurrentQuests.Add(new Core.GameSession.ActiveQuest {
                        PlayerMissionId  = q.playerMissionId,
                        MissionId        = q.missionId,
                        Title            = q.title,
                        Description      = q.description,
                        CurrentProgress  = q.currentProgress,
                        RequiredProgress = q.requiredProgress
                    });

            // This log reads back from GameSession after the setters, so it shows the values the
            // session actually stored.
            Debug.Log($"[ServerManager] Geladen: {gs.Username} | Sektor {gs.SpawnSectorId} | " +
                      $"HP {gs.CurrentHP}/{gs.MaxHP} | Credits {gs.Credits} | " +
                      $"Minerals F:{gs.MineralsFerro} T:{gs.MineralsTylonite}");

            // Skill-Tree laden
            await LoadSkillsAsync();

            // Returns true even when the skill request fails, because LoadSkillsAsync reports
            // nothing back and only logs its own warnings.
            return true;
        }

        /// <summary>
        /// Lädt PlayerSkill-Levels und laufende Trainings vom Server.
        /// GET /api/skills (Bearer-Token)
        /// </summary>
        public static async Task LoadSkillsAsync()
        {
            var gs = Core.GameSession.Instance;
            // LoadAsync calls this, but it can also be called alone to refresh skills with the
            // current token.
            if (gs == null || string.IsNullOrEmpty(gs.Token)) return;

            using var req = UnityWebRequest.Get(BaseUrl + "/api/skills");
            req.SetRequestHeader("Authorization", "Bearer " + gs.Token);
            // A shorter timeout than the player load, 5 seconds instead of 10.
            req.timeout = 5;

            var op = req.SendWebRequest();
            while (!op.isDone) await Task.Yield();

            if (req.result != UnityWebRequest.Result.Success)
            {
                Debug.LogWarning("[ServerManager] Skills laden fehlgeschlagen: " + req.error);
                return;
            }

            // The response must be an object with a "skills" array, because JsonUtility cannot
            // parse a bare top-level JSON array.
            var response = JsonUtility.FromJson<SkillsResponseWrapper>(req.downloadHandler.text);
            if (response?.skills == null) return;

            // The reset comes only after a successful, non-empty response, so a failed refresh
            // keeps the previous skills and training.
            gs.Skills.Clear();
            gs.CurrentSkillTraining = null;

            foreach (var sk in response.skills)
            {
                var skill = new Core.GameSession.SkillInfo
                {
                    Id               = sk.id,
                    Name             = sk.name,
                    DisplayName      = sk.displayName,
                    Description      = sk.description,
                    Category         = sk.category,
                    ParentSkillId    = sk.parentSkillId,
                    EffectDesc       = sk.effectDesc,
                    EffectStat       = sk.effectStat,
                    EffectValue      = sk.effectValue,
                    EffectPositive   = sk.effectPositive,
                    MaxLevel         = sk.maxLevel,
                    SortOrder        = sk.sortOrder,
                    CurrentLevel     = sk.currentLevel,
                    IsTraining       = sk.isTraining,
                    XpInvested       = sk.xpInvested
                };

                // RoundtripKind keeps the kind given by the string, so a trailing "Z" yields a UTC
                // DateTime. An empty or unparsable value leaves TrainingFinishesAt at its default.
                if (!string.IsNullOrEmpty(sk.trainingFinishesAt) &&
                    DateTime.TryParse(sk.trainingFinishesAt, null,
                        System.Globalization.DateTimeStyles.RoundtripKind, out var finishAt))
                    skill.TrainingFinishesAt = finishAt;

                // Every skill is added, whether or not it is training.
                gs.Skills.Add(skill);

                // Training läuft → ActiveSkillTraining befüllen
                if (sk.isTraining && skill.TrainingFinishesAt > DateTime.UtcNow)
                {
                    // Built only for skills whose finish time is still ahead. If several qualify,
                    // the last one in the array wins. TargetLevel is one above the current level,
                    // for example 2 → 3. StartTime is the load moment, not the real start of
                    // training.
                    gs.CurrentSkillTraining = new Core.GameSession.ActiveSkillTraining
                    {
                        SkillDefinitionId = sk.id,
                        SkillName         = sk.displayName,
                        TargetLevel       = sk.currentLevel + 1,
                        StartTime         = DateTime.UtcNow,
                        EndTime           = skill.TrainingFinishesAt
                    };
                }
            }

            // Reports the count and, if set, the training that was picked.
            Debug.Log($"[ServerManager] {gs.Skills.Count} Skills geladen." +
                      (gs.CurrentSkillTraining != null
                       ? $" Training aktiv: {gs.CurrentSkillTraining.SkillName}"
                       : ""));
        }

        // =====================================================================
        //  HTTP-Helfer
        // =====================================================================

        private static async Task<bool> PostAsync(string url, string token, string jsonBody)
        {
            // The body is encoded as UTF-8, matching the "application/json" header set below.
            byte[] bodyBytes = Encoding.UTF8.GetBytes(jsonBody);

            // The handlers are assigned by hand because a raw POST constructor does not set up the
            // upload and download bodies.
            using var req = new UnityWebRequest(url, "POST");
            req.uploadHandler   = new UploadHandlerRaw(bodyBytes);
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type",  "application/json");
            req.SetRequestHeader("Authorization",  "Bearer " + token);
            // Same 10-second limit as the player load.
            req.timeout = 10;

            var op = req.SendWebRequest();
            while (!op.isDone) await Task.Yield();

            // A failure is only logged; the caller decides what to do with the false result.
            if (req.result != UnityWebRequest.Result.Success)
                Debug.LogWarning($"[ServerManager] POST {url} fehlgeschlagen: {req.error}");

            // Success means a completed request with no network or HTTP error.
            return req.result == UnityWebRequest.Result.Success;
        }

        /// <summary>
        /// Backslashes are escaped first so that the backslashes added for quotes are not doubled
        /// again: a\"b becomes a\\\"b. Control characters stay unchanged, and s must not be null.
        /// </summary>
        private static string EscapeJson(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        // =====================================================================
        //  DTOs für JsonUtility-Deserialisierung (müssen [Serializable] sein)
        // =====================================================================

        [Serializable] private class PlayerLoadResponse
        {
            /// <summary>
            /// JsonUtility maps JSON keys to field names exactly, so renaming any field here
            /// silently stops it from being filled.
            /// </summary>
            public int       userId, factionId;
            public string    username = "", lastSectorId = "alpha-prime";
            /// <summary>
            /// long is needed here because credits and experience values can exceed the int range.
            /// </summary>
            public long      credits, experience, experienceSpent, experienceProgress, experienceToNext;
            public int       level;
            public bool      tutorialDone;
            /// <summary>
            /// Position and rotation feed SpawnX/Y/Z and LastRotationY in LoadAsync.
            /// </summary>
            public float     posX, posY, posZ, rotY;
            public int       mineralsFerro, mineralsTylonite, mineralsVoid, novaCoins;
            public ActiveShipDto      activeShip;
            public WeaponDto[]        weapons;
            public ModuleDto[]        modules;
            public CargoItemDto[]     cargo;
            public QuestDto[]         quests;
        }

        /// <summary>
        /// The hull and energy pairs are passed as current and max to SetHP and SetEnergy.
        /// </summary>
        [Serializable] private class ActiveShipDto
        {
            public int    shipId, hullCurrent, hullMax, energyCurrent, energyMax, cargoCapacity;
            public string shipName = "", className = "", classDisplayName = "", shipType = "scout";
        }

        [Serializable] private class WeaponDto
        {
            /// <summary>
            /// fireGroup and isEnabled are copied one to one into the weapon loadout.
            /// </summary>
            public int    slotIndex, weaponTypeId, ammoCurrent, ammoMax, fireGroup;
            public bool   isEnabled;
            public string weaponTypeName = "", weaponDisplayName = "", damageType = "kinetic", weaponClass = "autocannon";
            // Werte aus weapon_types (SC-Datenbank) — server-autoritativ:
            public float  baseDamage, maxRange, fireRate, reloadSec, powerCost, firingArc, optimalRange;
        }

        [Serializable] private class ModuleDto
        {
            /// <summary>
            /// moduleId is copied into ModuleTypeId in the session.
            /// </summary>
            public int    slotIndex, moduleId;
            public string moduleName = "", moduleType = "";
        }

        [Serializable] private class CargoItemDto
        {
            /// <summary>
            /// Only mineralId and quantity are copied into ShipCargo.
            /// </summary>
            public int    mineralId, quantity;
            public string mineralName = "";
        }

        [Serializable] private class QuestDto
        {
            /// <summary>
            /// requiredProgress and currentProgress are copied unchanged; this code does no
            /// completion check.
            /// </summary>
            public int    playerMissionId, missionId, currentProgress, requiredProgress;
            public string title = "", description = "";
        }

        // --- Skill-DTOs ---

        [Serializable] private class SkillsResponseWrapper
        {
            /// <summary>
            /// A wrapper class is needed because JsonUtility can only deserialize an object at the
            /// root.
            /// </summary>
            public SkillDto[] skills;
        }

        [Serializable] private class SkillDto
        {
            /// <summary>
            /// effectValue is a float, while the level and XP fields are whole numbers.
            /// </summary>
            public int    id, parentSkillId, maxLevel, sortOrder;
            public float  effectValue;
            public int    currentLevel, xpInvested;
            public string name = "", displayName = "", description = "", category = "";
            /// <summary>
            /// trainingFinishesAt is a string because JsonUtility cannot deserialize DateTime; it
            /// is parsed in LoadSkillsAsync.
            /// </summary>
            public string effectDesc = "", effectStat = "", trainingFinishesAt = "";
            /// <summary>
            /// isTraining alone is not enough for an active training: LoadSkillsAsync also requires
            /// a future finish time.
            /// </summary>
            public bool   effectPositive, isTraining;
        }
    }
}
