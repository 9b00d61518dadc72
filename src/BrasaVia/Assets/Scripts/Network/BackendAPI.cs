/*
 * Wraps the game backend's HTTP routes as static async methods that return plain data objects.
 * Every call builds its URL from BaseUrl, which is read from PlayerPrefs on each access, and
 * attaches a Bearer header taken from AuthToken. It then awaits a UnityWebRequest and deserializes
 * the response body. Read methods check for a token and a successful result first; on any failure
 * they log and return an empty list, zeroes or null. Action methods always send and always try to
 * parse the body, so failures reach the caller through an error string. Sectors are parsed with
 * Newtonsoft; every other response uses JsonUtility.
 */
using UnityEngine;
using UnityEngine.Networking;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using BrasaVia.Data;

namespace BrasaVia.Network
{
    /// <summary>Zentraler API-Client für das BrasaVia Backend.</summary>
    public static class BackendAPI
    {
        /// <summary>
        /// Read again on every access, so changing the "sc_auth_url" preference takes effect with
        /// the next request. When the key is absent, the built-in default host is used.
        /// </summary>
        private static string BaseUrl =>
            PlayerPrefs.GetString("sc_auth_url", "https://auth.game-backend.example");

        /// <summary>JWT-Token: zuerst aus der GameSession, sonst aus dem
        /// PlayerPrefs-Schlüssel "sc_auth_token".</summary>
        public static string AuthToken
        {
            get
            {
                // The null-conditional covers a missing session instance, so with no GameSession
                // the value falls through to PlayerPrefs instead of throwing.
                string sessionToken = Core.GameSession.Instance?.Token;
                if (!string.IsNullOrEmpty(sessionToken)) return sessionToken;
                // The fallback is an empty string, never null, so the IsNullOrEmpty checks in the
                // read methods treat "no token stored" the same as "no session".
                return PlayerPrefs.GetString("sc_auth_token", "");
            }
        }

        // ─── SEKTOREN (öffentlich, kein Auth nötig) ──────────

        // Das Backend gibt ein Array zurück; wir wickeln es in ein Wrapper-Objekt.
        [System.Serializable]
        public class SectorResponse
        {
            public int    id;
            public string sectorKey    = "";
            public string displayName  = "";
            public string description  = "";
            /// <summary>
            /// Newtonsoft calls the default constructor, so a sector whose JSON has no sectorType
            /// key keeps "safe" here.
            /// </summary>
            public string sectorType   = "safe";
            /// <summary>
            /// Nullable so that a JSON null survives as null rather than turning into faction 0.
            /// The copy into SectorData passes the null through unchanged.
            /// </summary>
            public int?   controllingFaction;
            public int?   homeFactionId;
            public float  mapX;
            public float  mapY;
            public int    difficultyTier;
            public float  resourceDensity;
            public bool   hasStation;
            public bool   hasActiveEvent;
            public int    currentPlayers;
            public int    maxPlayers;
            public string skyboxAsset  = "";
            public string zoneServerId = "";
        }
        /// <summary>
        /// Gives the top-level JSON array a named field. The response text is spliced into
        /// {"value": ... }, so an array of two sectors lands in value with Length 2.
        /// </summary>
        [System.Serializable]
        private class SectorsArrayWrapper { public SectorResponse[] value = System.Array.Empty<SectorResponse>(); }

        /// <summary>
        /// Loads the sector list and copies each entry into SectorData one field at a time. It
        /// returns an empty list, never null, on network failure, an unparseable body, or an empty
        /// array, so callers cannot tell these cases apart.
        /// </summary>
        public static async Task<List<SectorData>> GetSectorsAsync()
        {
            string url = $"{BaseUrl}/sectors";
            Debug.Log($"[BackendAPI] GET {url}");

            using var req = UnityWebRequest.Get(url);
            // The route needs no login, so the header is added only when a token exists; without
            // one the request still goes out anonymously.
            if (!string.IsNullOrEmpty(AuthToken))
                req.SetRequestHeader("Authorization", $"Bearer {AuthToken}");
            await req.SendWebRequest();

            // Result.Success excludes connection errors and HTTP error statuses such as 404 or 500
            // (ProtocolError), so any of these yields an empty list.
            if (req.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError($"[BackendAPI] Fehler beim Laden der Sektoren: {req.error}");
                return new List<SectorData>();
            }

            string json = req.downloadHandler.text;
            // Logs the whole raw body on every successful load, and the parse-error path logs it
            // again.
            Debug.Log($"[BackendAPI] Sektoren-Response: {json}");

            try
            {
                // Das Backend gibt direkt ein Array zurück – wir wickeln es ein
                var wrapper = JsonConvert.DeserializeObject<SectorsArrayWrapper>("{\"value\":" + json + "}");
                // A literal JSON null becomes {"value":null}, which leaves wrapper.value null.
                // That case, an empty array and a null wrapper all take this branch.
                if (wrapper?.value == null || wrapper.value.Length == 0)
                {
                    Debug.LogWarning("[BackendAPI] Keine Sektoren vom Backend erhalten.");
                    return new List<SectorData>();
                }

                // Only the fields listed here reach SectorData. A new field in SectorResponse must
                // also be added to this initializer, or it is silently dropped.
                var result = new List<SectorData>();
                foreach (var s in wrapper.value)
                {
                    result.Add(new SectorData
                    {
                        id                = s.id,
                        sectorKey         = s.sectorKey,
                        displayName       = s.displayName,
                        description       = s.description,
                        sectorType        = s.sectorType,
                        controllingFaction= s.controllingFaction,
                        homeFactionId     = s.homeFactionId,
                        mapX              = s.mapX,
                        mapY              = s.mapY,
                        difficultyTier    = s.difficultyTier,
                        resourceDensity   = s.resourceDensity,
                        hasStation        = s.hasStation,
                        hasActiveEvent    = s.hasActiveEvent,
                        currentPlayers    = s.currentPlayers,
                        maxPlayers        = s.maxPlayers,
                        skyboxAsset       = s.skyboxAsset,
                        zoneServerId      = s.zoneServerId,
                    });
                }

                Debug.Log($"[BackendAPI] {result.Count} Sektoren erfolgreich geladen.");
                return result;
            }
            catch (System.Exception ex)
            {
                // Covers malformed JSON and any type mismatch thrown by Newtonsoft. The whole body
                // is logged alongside the message so the failing payload can be inspected.
                Debug.LogError($"[BackendAPI] JSON-Parsing-Fehler: {ex.Message}\nJSON: {json}");
                return new List<SectorData>();
            }
        }

        // ─── SKILLS ──────────────────────────────────────────

        [System.Serializable]
        public class SkillDto
        {
            public int    id;
            public string name        = "";
            public string displayName = "";
            public string description = "";
            public string category    = "";
            /// <summary>
            /// A plain int, so JsonUtility leaves it at 0 when the key is missing. Code reading it
            /// cannot tell "no parent" from a parent with id 0 unless the server never uses id 0.
            /// </summary>
            public int    parentSkillId;
            public float  effectValue;
            public string effectDesc  = "";
            public string effectStat  = "";
            public bool   effectPositive;
            public int    maxLevel;
            public int    sortOrder;
            // Spielerstand
            public int    currentLevel;
            public bool   isTraining;
            /// <summary>
            /// Kept as the server's raw text. Nothing in this class parses it into a time.
            /// </summary>
            public string trainingFinishesAt = "";
            public int    xpInvested;
        }

        [System.Serializable]
        public class TrainingTimeDto
        {
            /// <summary>
            /// One row of the server-supplied training table; GetSkillsAsync hands these rows back
            /// as the second tuple element unchanged.
            /// </summary>
            public int level;
            public int trainingSeconds;
            public int xpRequired;
        }

        /// <summary>
        /// Matches the object the skills route returns. JsonUtility fills fields by exact name, so
        /// a key named differently on the server leaves the empty-array default in place.
        /// </summary>
        [System.Serializable]
        private class SkillsResponse
        {
            public SkillDto[]       skills        = System.Array.Empty<SkillDto>();
            public TrainingTimeDto[] trainingTimes = System.Array.Empty<TrainingTimeDto>();
            /// <summary>Verfügbare XP des Spielers zum Zeitpunkt der Abfrage.</summary>
            public long             availableXp;
        }

        /// <summary>Request-Body für `POST /api/skills/train`.</summary>
        [System.Serializable]
        private class TrainSkillRequest { public int skillId; }

        /// <summary>
        /// Carries no success flag. Callers detect failure by a non-empty error, which the fallback
        /// paths below always set and a successful response leaves at "".
        /// </summary>
        [System.Serializable]
        public class TrainSkillResult
        {
            public int    skillId;
            public int    trainToLevel;
            public int    trainingSeconds;
            public long   xpCost;
            public long   availableXp;
            public string finishesAt = "";
            // Fehler:
            public string error = "";
        }

        /// <summary>
        /// Returns the skills, the training table and the player's available XP as one tuple. Every
        /// failure path returns two empty lists and 0L rather than null, so callers can deconstruct
        /// the tuple without null checks.
        /// </summary>
        public static async Task<(List<SkillDto> skills, List<TrainingTimeDto> times, long availableXp)>
            GetSkillsAsync()
        {
            string url = $"{BaseUrl}/api/skills";
            string token = AuthToken;
            // The token is checked before any request is made, so a missing login costs no network
            // round trip.
            if (string.IsNullOrEmpty(token))
            {
                Debug.LogError("[BackendAPI] GetSkills: Kein Auth-Token gefunden! Bitte neu einloggen.");
                return (new List<SkillDto>(), new List<TrainingTimeDto>(), 0L);
            }
            // Only the token's length is logged, not its value.
            Debug.Log($"[BackendAPI] GetSkills: Token vorhanden (Länge: {token.Length})");

            using var req = UnityWebRequest.Get(url);
            req.SetRequestHeader("Authorization", $"Bearer {token}");
            await req.SendWebRequest();

            if (req.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError($"[BackendAPI] GetSkills Fehler: {req.error}");
                return (new List<SkillDto>(), new List<TrainingTimeDto>(), 0L);
            }
            try
            {
                var resp = JsonUtility.FromJson<SkillsResponse>(req.downloadHandler.text);
                // Copying into new lists means callers own their lists and can modify them without
                // touching the parsed response arrays.
                return (new List<SkillDto>(resp.skills), new List<TrainingTimeDto>(resp.trainingTimes), resp.availableXp);
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[BackendAPI] GetSkills Parse-Fehler: {e.Message}");
                return (new List<SkillDto>(), new List<TrainingTimeDto>(), 0L);
            }
        }

        /// <summary>POST /api/skills/train — startet das Training einer Fähigkeit.</summary>
        public static async Task<TrainSkillResult> TrainSkillAsync(int skillId)
        {
            string url = BaseUrl + "/api/skills/train";
            string token = AuthToken;
            // JsonUtility needs a serializable class and cannot serialize an anonymous object, so
            // the id goes through TrainSkillRequest. For skillId 7 the body is {"skillId":7}.
            string bodyJson = JsonUtility.ToJson(new TrainSkillRequest { skillId = skillId });
            byte[] body = System.Text.Encoding.UTF8.GetBytes(bodyJson);

            // Built by hand because a POST needs an explicit raw upload handler for the JSON bytes
            // and a buffer download handler. Without the download handler, downloadHandler would
            // be null when the body is read below.
            using var req = new UnityWebRequest(url, "POST");
            req.uploadHandler   = new UploadHandlerRaw(body);
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            req.SetRequestHeader("Authorization", $"Bearer {token}");
            await req.SendWebRequest();

            // The body is parsed whatever the request result was. A 4xx answer carrying
            // {"error":"..."} therefore reaches the caller with that message, while an empty or
            // unparseable body falls back to req.error or a fixed text.
            try { return JsonUtility.FromJson<TrainSkillResult>(req.downloadHandler.text) ?? new TrainSkillResult { error = req.error ?? "Leere Antwort" }; }
            catch { return new TrainSkillResult { error = req.error ?? "Unbekannter Fehler" }; }
        }

        /// <summary>POST /api/skills/complete — schließt ein Training serverseitig ab.</summary>
        [System.Serializable]
        private class CompleteSkillRequest { public int skillId; }

        /// <summary>
        /// Unlike TrainSkillResult, this carries only the new level. As there, an empty error marks
        /// success.
        /// </summary>
        [System.Serializable]
        public class CompleteSkillResult
        {
            public int    skillId;
            public int    newLevel;
            public string error = "";
        }

        /// <summary>
        /// Follows the same request and parse pattern as TrainSkillAsync, posting {"skillId":n}. No
        /// token check is made, so the request is sent even when AuthToken is empty.
        /// </summary>
        public static async Task<CompleteSkillResult> CompleteSkillAsync(int skillId)
        {
            string url = BaseUrl + "/api/skills/complete";
            string token = AuthToken;

            string bodyJson = JsonUtility.ToJson(new CompleteSkillRequest { skillId = skillId });
            byte[] body = System.Text.Encoding.UTF8.GetBytes(bodyJson);

            using var req = new UnityWebRequest(url, "POST");
            req.uploadHandler   = new UploadHandlerRaw(body);
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            req.SetRequestHeader("Authorization", $"Bearer {token}");
            await req.SendWebRequest();

            // A null parse result and a thrown exception both produce a result with error filled,
            // so this method never returns null.
            try { return JsonUtility.FromJson<CompleteSkillResult>(req.downloadHandler.text) ?? new CompleteSkillResult { error = req.error ?? "Leere Antwort" }; }
            catch { return new CompleteSkillResult { error = req.error ?? "Unbekannter Fehler" }; }
        }

        // ─── FEUERGRUPPEN ─────────────────────────────────────

        [System.Serializable]
        private class WeaponGroupAssignmentDto
        {
            public int slotIndex;
            public int fireGroup;
        }

        /// <summary>
        /// Exists because JsonUtility cannot serialize value tuples; List of a serializable class
        /// is supported as a field.
        /// </summary>
        [System.Serializable]
        private class WeaponGroupsRequest
        {
            public List<WeaponGroupAssignmentDto> assignments = new List<WeaponGroupAssignmentDto>();
        }

        [System.Serializable]
        public class WeaponGroupsResult
        {
            public bool   success;
            public string error = "";
        }

        /// <summary>POST /api/player/weapon-groups — speichert die Feuergruppen-Zuordnung der Waffenslots.</summary>
        public static async Task<WeaponGroupsResult> SaveWeaponGroupsAsync(IReadOnlyList<(int slotIndex, int fireGroup)> assignments)
        {
            // Saves the slot-to-fire-group mapping in one POST.
            string url   = BaseUrl + "/api/player/weapon-groups";
            string token = AuthToken;
            var request  = new WeaponGroupsRequest();
            // Iterating a null list throws here, before any request is sent, so callers must pass
            // at least an empty list. For [(0,1),(2,1)] the body is
            // {"assignments":[{"slotIndex":0,"fireGroup":1},{"slotIndex":2,"fireGroup":1}]}; an
            // empty list sends {"assignments":[]}.
            foreach (var (slotIndex, fireGroup) in assignments)
                request.assignments.Add(new WeaponGroupAssignmentDto { slotIndex = slotIndex, fireGroup = fireGroup });
            byte[] body  = System.Text.Encoding.UTF8.GetBytes(JsonUtility.ToJson(request));

            using var req = new UnityWebRequest(url, "POST");
            req.uploadHandler   = new UploadHandlerRaw(body);
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            req.SetRequestHeader("Authorization", $"Bearer {token}");
            await req.SendWebRequest();

            // A body without a success key leaves success false, so callers should test success
            // rather than only an empty error.
            try { return JsonUtility.FromJson<WeaponGroupsResult>(req.downloadHandler.text) ?? new WeaponGroupsResult { error = req.error ?? "Leere Antwort" }; }
            catch { return new WeaponGroupsResult { error = req.error ?? "Unbekannter Fehler" }; }
        }

        // ─── JUMP-DRIVE ───────────────────────────────────────

        [System.Serializable]
        public class JumpDriveDto
        {
            public int    id;
            public string name        = "";
            public string displayName = "";
            public int    tier;
            public int    maxRange;
            public int    tankSize;
            public float  chargeTimeSec;
            /// <summary>
            /// The current fuel in the drive's tank, as reported by the server alongside tankSize.
            /// </summary>
            public int    tylonitCurrent;
        }

        [System.Serializable]
        private class JumpRequestDto
        {
            public string fromSectorKey = "";
            public string toSectorKey   = "";
        }

        [System.Serializable]
        public class JumpResultDto
        {
            public bool   success;
            public float  chargeTimeSec;
            public int    tylonitSpent;
            public string toSectorKey = "";
            public string error       = "";
        }

        /// <summary>GET /api/player/jump-drive — aktuelle Jump-Drive + TYL-Tank des Spielers.</summary>
        public static async Task<JumpDriveDto> GetJumpDriveAsync()
        {
            // Unlike the list readers, this returns null on a missing token, a failed request or a
            // parse error, so every caller must null-check the result.
            string url   = BaseUrl + "/api/player/jump-drive";
            string token = AuthToken;
            if (string.IsNullOrEmpty(token))
            {
                Debug.LogError("[BackendAPI] GetJumpDrive: Kein Auth-Token!");
                return null;
            }

            using var req = UnityWebRequest.Get(url);
            req.SetRequestHeader("Authorization", $"Bearer {token}");
            await req.SendWebRequest();

            if (req.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError($"[BackendAPI] GetJumpDrive Fehler: {req.error}");
                return null;
            }
            try { return JsonUtility.FromJson<JumpDriveDto>(req.downloadHandler.text); }
            catch (System.Exception e)
            {
                Debug.LogError($"[BackendAPI] GetJumpDrive Parse-Fehler: {e.Message}");
                return null;
            }
        }

        /// <summary>POST /api/player/jump — Sprung vom Server autorisieren lassen.</summary>
        public static async Task<JumpResultDto> JumpAsync(string fromSectorKey, string toSectorKey)
        {
            string url   = BaseUrl + "/api/player/jump";
            string token = AuthToken;
            // Both keys are sent as given. A null argument is written as an empty string by
            // JsonUtility, since string fields serialize as "".
            string body  = JsonUtility.ToJson(new JumpRequestDto { fromSectorKey = fromSectorKey, toSectorKey = toSectorKey });
            byte[] data  = System.Text.Encoding.UTF8.GetBytes(body);

            using var req = new UnityWebRequest(url, "POST");
            req.uploadHandler   = new UploadHandlerRaw(data);
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            req.SetRequestHeader("Authorization", $"Bearer {token}");
            await req.SendWebRequest();

            try
            {
                // If the body is empty and FromJson yields null, result.success throws a
                // NullReferenceException. The catch below then turns it into a failed result with
                // an error.
                var result = JsonUtility.FromJson<JumpResultDto>(req.downloadHandler.text);
                // Guarantees that a refused jump always carries a message. The transport error is
                // preferred, and the fixed text is used when the request itself succeeded.
                if (!result.success && string.IsNullOrEmpty(result.error))
                    result.error = req.error ?? "Sprung vom Server abgelehnt.";
                return result;
            }
            catch { return new JumpResultDto { success = false, error = req.error ?? "Server nicht erreichbar." }; }
        }

        // ─── TÄGLICHE MISSIONEN ──────────────────────────────────────

        [System.Serializable]
        public class DailyMissionDto
        {
            /// <summary>
            /// Shared shape of one daily mission. Unlike the active-mission DTOs, these field names
            /// are camelCase and must match the server's keys exactly for JsonUtility to fill them.
            /// </summary>
            public int    id;
            public string missionKey  = "";
            public string title       = "";
            public string description = "";
            public string category    = "";
            public string targetType  = "";
            public int    targetCount;
            public int    progress;
            public int    rewardCredits;
            public int    rewardXp;
            public int    rewardTylonit;
            public string status      = "";
        }

        /// <summary>
        /// Needed because JsonUtility cannot parse a top-level JSON array. The body is wrapped into
        /// {"value":[...]} before parsing.
        /// </summary>
        [System.Serializable]
        private class DailyMissionsArrayWrapper { public DailyMissionDto[] value = System.Array.Empty<DailyMissionDto>(); }

        /// <summary>GET /api/missions/daily — Katalog der täglichen Missionen.</summary>
        public static async Task<List<DailyMissionDto>> GetDailyMissionsAsync()
        {
            string url   = BaseUrl + "/api/missions/daily";
            string token = AuthToken;
            if (string.IsNullOrEmpty(token))
            {
                Debug.LogError("[BackendAPI] GetDailyMissions: Kein Auth-Token.");
                return new List<DailyMissionDto>();
            }

            using var req = UnityWebRequest.Get(url);
            req.SetRequestHeader("Authorization", $"Bearer {token}");
            await req.SendWebRequest();

            if (req.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError($"[BackendAPI] GetDailyMissions Fehler: {req.error}");
                return new List<DailyMissionDto>();
            }

            try
            {
                var wrapper = JsonUtility.FromJson<DailyMissionsArrayWrapper>("{\"value\":" + req.downloadHandler.text + "}");
                // A JSON null body leaves value null, and this falls back to an empty array, so
                // the returned list is never null.
                return new List<DailyMissionDto>(wrapper?.value ?? System.Array.Empty<DailyMissionDto>());
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[BackendAPI] GetDailyMissions Parse-Fehler: {e.Message}");
                return new List<DailyMissionDto>();
            }
        }

        // ─── AKTIVE SPIELER-MISSIONEN ──────────────────────

        /// <summary>Ziel einer aktiven Mission des Spielers.</summary>
        [System.Serializable]
        public class ActiveMissionObjectiveDto
        {
            /// <summary>
            /// The snake_case field names are deliberate matches for the JSON keys, since
            /// JsonUtility binds by exact field name. Renaming a field here silently stops it being
            /// filled.
            /// </summary>
            public int    id;
            public int    step_order;
            public string objective_type = "";
            public string description    = "";
            public int    target_count;
            public string target_type    = "";
            public int    progress;
            public bool   completed;
            public int    spawn_ref_id;
            public float  radius_trigger;
        }

        [System.Serializable]
        public class ActiveMissionDto
        {
            public int    id;
            /// <summary>
            /// Separate from id: the accept route returns a playerMissionId too, which identifies
            /// the player's copy of a mission rather than the mission definition.
            /// </summary>
            public int    playerMissionId;
            public string name         = "";
            public string description  = "";
            public string mission_type = "";
            public string sector_key   = "";
            public int    reward_credits;
            public int    reward_xp;
            public ActiveMissionObjectiveDto[] objectives = System.Array.Empty<ActiveMissionObjectiveDto>();
        }

        /// <summary>
        /// This route returns an object with a "missions" array rather than a bare array, so no
        /// string wrapping is done here.
        /// </summary>
        [System.Serializable]
        private class ActiveMissionsResponse
        {
            public ActiveMissionDto[] missions = System.Array.Empty<ActiveMissionDto>();
        }

        /// <summary>GET /missions/active — aktive Missionen des Spielers.</summary>
        public static async Task<List<ActiveMissionDto>> GetActiveMissionsAsync()
        {
            // Returns an empty list when no token is stored, the request fails, or the body cannot
            // be parsed.
            string url   = BaseUrl + "/missions/active";
            string token = AuthToken;
            if (string.IsNullOrEmpty(token))
            {
                Debug.LogError("[BackendAPI] GetActiveMissions: Kein Auth-Token.");
                return new List<ActiveMissionDto>();
            }

            using var req = UnityWebRequest.Get(url);
            req.SetRequestHeader("Authorization", $"Bearer {token}");
            await req.SendWebRequest();

            if (req.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError($"[BackendAPI] GetActiveMissions Fehler: {req.error}");
                return new List<ActiveMissionDto>();
            }

            try
            {
                var resp = JsonUtility.FromJson<ActiveMissionsResponse>(req.downloadHandler.text);
                // Each mission's objectives array is filled by JsonUtility as nested serializable
                // objects. When the key is absent it stays the empty-array default.
                return new List<ActiveMissionDto>(resp?.missions ?? System.Array.Empty<ActiveMissionDto>());
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[BackendAPI] GetActiveMissions Parse-Fehler: {e.Message}");
                return new List<ActiveMissionDto>();
            }
        }

        /// <summary>POST /api/missions/daily/{id}/claim - Belohnung abholen.</summary>
        [System.Serializable]
        public class ClaimDailyResult
        {
            public bool   success;
            public int    rewardCredits;
            public int    rewardXp;
            public int    rewardTylonit;
            public string error = "";
        }

        public static async Task<ClaimDailyResult> ClaimDailyMissionAsync(int id)
        {
            // The mission id travels only in the path; the request body is empty.
            string url   = $"{BaseUrl}/api/missions/daily/{id}/claim";
            string token = AuthToken;

            using var req = new UnityWebRequest(url, "POST");
            // An empty upload is still attached, so the POST carries a zero-length body with the
            // JSON content type.
            req.uploadHandler   = new UploadHandlerRaw(System.Array.Empty<byte>());
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            req.SetRequestHeader("Authorization", $"Bearer {token}");
            await req.SendWebRequest();

            try
            {
                var result = JsonUtility.FromJson<ClaimDailyResult>(req.downloadHandler.text);
                // Turns a null parse result into an error result, so callers always get an object
                // back.
                if (result == null) { result = new ClaimDailyResult(); result.error = req.error ?? "Leere Antwort"; }
                return result;
            }
            catch { return new ClaimDailyResult { error = req.error ?? "Unbekannter Fehler" }; }
        }

        // ─── MISSIONEN ────────────────────────────────────────

        /// <summary>DTO für eine verfügbare Mission aus dem Missions-Pool.</summary>
        [System.Serializable]
        public class AvailableMissionDto
        {
            /// <summary>
            /// Fields are snake_case to match the pool's JSON keys exactly.
            /// </summary>
            public int    id;
            public string name         = "";
            public string description  = "";
            public string mission_type = "";
            public string sector_key   = "";
            public int    target_count;
            public int    reward_credits;
            public int    reward_xp;
            public int    min_level;
            public bool   is_repeatable;
            public int    objective_count;
        }

        [System.Serializable]
        private class AvailableMissionsWrapper { public AvailableMissionDto[] value = System.Array.Empty<AvailableMissionDto>(); }

        /// <summary>GET /missions/available — verfügbare Missionen, optional
        /// auf einen Sektor gefiltert.</summary>
        public static async Task<List<AvailableMissionDto>> GetAvailableMissionsAsync(string sectorKey = null)
        {
            string url = BaseUrl + "/missions/available";
            // A null or empty sectorKey requests the unfiltered pool. For "alpha" the URL becomes
            // BaseUrl + "/missions/available?sectorKey=alpha", with the key inserted as given.
            if (!string.IsNullOrEmpty(sectorKey))
                url += $"?sectorKey={sectorKey}";

            string token = AuthToken;
            if (string.IsNullOrEmpty(token))
            {
                Debug.LogError("[BackendAPI] GetAvailableMissions: Kein Auth-Token.");
                return new List<AvailableMissionDto>();
            }

            using var req = UnityWebRequest.Get(url);
            req.SetRequestHeader("Authorization", $"Bearer {token}");
            await req.SendWebRequest();

            if (req.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError($"[BackendAPI] GetAvailableMissions Fehler: {req.error}");
                return new List<AvailableMissionDto>();
            }
            try
            {
                // The body is a bare array, so it is wrapped the same way as the daily missions
                // before JsonUtility parses it.
                var wrapper = JsonUtility.FromJson<AvailableMissionsWrapper>("{\"value\":" + req.downloadHandler.text + "}");
                return new List<AvailableMissionDto>(wrapper?.value ?? System.Array.Empty<AvailableMissionDto>());
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[BackendAPI] GetAvailableMissions Parse-Fehler: {e.Message}");
                return new List<AvailableMissionDto>();
            }
        }

        /// <summary>POST /missions/accept/{id} — nimmt eine Mission an.</summary>
        [System.Serializable]
        public class AcceptMissionResult
        {
            /// <summary>
            /// On success, playerMissionId is the id later seen as
            /// ActiveMissionDto.playerMissionId.
            /// </summary>
            public bool   success;
            public int    playerMissionId;
            public int    missionId;
            public string missionName = "";
            public string error = "";
        }

        public static async Task<AcceptMissionResult> AcceptMissionAsync(int missionId)
        {
            // The mission id is put into the path, and no JSON body is needed.
            string url = $"{BaseUrl}/missions/accept/{missionId}";
            string token = AuthToken;

            using var req = new UnityWebRequest(url, "POST");
            req.uploadHandler   = new UploadHandlerRaw(System.Array.Empty<byte>());
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            req.SetRequestHeader("Authorization", $"Bearer {token}");
            await req.SendWebRequest();

            try
            {
                var result = JsonUtility.FromJson<AcceptMissionResult>(req.downloadHandler.text);
                // As with the claim call, a null parse result becomes an error result, so the
                // method never returns null; a body without a success key leaves success false.
                if (result == null) { result = new AcceptMissionResult(); result.error = req.error ?? "Leere Antwort"; }
                return result;
            }
            catch { return new AcceptMissionResult { error = req.error ?? "Unbekannter Fehler" }; }
        }

    }
}
