/*
 * Fetches one sector's spawn list from the backend, keeps the NPC entries and instantiates each
 * group's enemies around its center with AI settings, a radar marker and health wired together.
 * Each enemy is tracked in a flat list of living enemies and in the entry it came from. Through
 * its OnDied event, HandleEnemyDied finds that entry again and, for a positive respawn time,
 * schedules one replacement. Sectors reported as server-managed spawn nothing locally. Prefabs are
 * looked up in inspector overrides, then Resources, then a fallback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BrasaVia.Core;
using UnityEngine;
using UnityEngine.Networking;
using BrasaVia.Network;
using BrasaVia.UI;
using WorldEntityManager = BrasaVia.Network.WorldEntityManager;

namespace BrasaVia.Enemys
{
    /// <summary>
    /// Erzeugt die Feindes-Gruppen eines Sektors aus den Backend-Spawns (/sectors/&lt;key&gt;/spawns).
    /// Jeder Feind erhält eine AI-Konfiguration, einen Radar-Blip und wird nach seinem Tod
    /// (bei respawnSec &gt; 0) neu erzeugt.
    /// </summary>
    public class EnemySpawner : MonoBehaviour
    {
        [Header("Konfiguration")]
        [Tooltip("Sektorschlüssel -- leer = aus SectorData.CurrentSectorKey")]
        public string sectorKey = "";

        /// <summary>
        /// Last step of ResolvePrefab; if this is unset too, a group whose prefab name resolves
        /// nowhere is skipped with a warning.
        /// </summary>
        [Tooltip("Prefab-Fallback wenn kein Mapping gefunden")]
        public GameObject defaultEnemyPrefab;

        /// <summary>
        /// Checked before Resources; the first entry with a matching name and an assigned prefab
        /// wins.
        /// </summary>
        [Tooltip("Optionales manuelles Mapping: PrefabName -> Prefab (für schnelles Testen ohne Resources/)")]
        public PrefabMapping[] enemyPrefabOverrides = Array.Empty<PrefabMapping>();

        // ── Datenmodell ─────────────────────────────────────────────────────
        private readonly List<SpawnEntry> _entries = new List<SpawnEntry>();
        /// <summary>
        /// Living enemies across all groups: both spawn paths add to it, HandleEnemyDied removes
        /// from it.
        /// </summary>
        private readonly List<EnemyAI>    _alive   = new List<EnemyAI>();
        private bool _loaded;

        // =====================================================================
        private void Start()
        {
            // A non-empty inspector key wins; otherwise the stored current-sector preference is
            // used, or its built-in default when none is stored.
            string key = !string.IsNullOrEmpty(sectorKey)
                ? sectorKey
                : PlayerPrefs.GetString("sc_current_sector", "alpha-prime");
            StartCoroutine(LoadAndSpawn(key));
        }

        /// <summary>
        /// Fetch, parse, filter, then spawn every group in the same frame the response arrives.
        /// </summary>
        private IEnumerator LoadAndSpawn(string key)
        {
            // Im Multiplayer sind NPCs server-verwaltet — lokale Spawns
            // wären als sichtbarer „Phantom-Gegner“ im Raum
            if (WorldEntityManager.IsServerManagedSector(key))
            {
                Debug.Log($"[EnemySpawner] Sektor '{key}' ist server-verwaltet — lokale NPCs übersprungen (Server repliziert die Welt).");
                yield break;
            }

            // Sektor-Spawns laden
            string url    = PlayerPrefs.GetString("sc_auth_url", "https://auth.spacegame.example") + "/sectors/" + Uri.EscapeDataString(key) + "/spawns";
            // The bearer header is added only when a token exists; without one the request is
            // still sent, just unauthenticated.
            string token  = BackendAPI.AuthToken;
            Debug.Log($"[EnemySpawner] Lade Spawns: {url}");

            // The using declaration disposes the request when the coroutine finishes, including
            // the early exit after a parse error.
            using var req = UnityWebRequest.Get(url);
            if (!string.IsNullOrEmpty(token))
                req.SetRequestHeader("Authorization", "Bearer " + token);

            yield return req.SendWebRequest();

            // Any failed result, network or HTTP, only logs a warning: entries are left as they
            // were and nothing spawns.
            if (req.result == UnityWebRequest.Result.Success)
            {
                SpawnResponseWrapper resp;
                // JsonUtility cannot parse a top-level array, so the response, expected to be a
                // JSON array, is wrapped into an object whose items field matches
                // SpawnResponseWrapper; a null parse result becomes an empty wrapper.
                try { resp = JsonUtility.FromJson<SpawnResponseWrapper>("{\"items\":" + req.downloadHandler.text + "}") ?? new SpawnResponseWrapper(); }
                catch (Exception e) { Debug.LogWarning($"[EnemySpawner] JSON-Fehler: {e.Message}"); yield break; }

                _entries.Clear();
                foreach (var dto in resp.items)
                {
                    // A null or empty spawnType counts as an NPC spawn; any other type is skipped.
                    if (!string.IsNullOrEmpty(dto.spawnType) && dto.spawnType != "npc") continue;
                    _entries.Add(BuildEntry(dto));
                }
                _loaded = true;
                Debug.Log($"[EnemySpawner] {_entries.Count} Spawn-Gruppen für Sektor '{key}'");
                foreach (var entry in _entries) SpawnGroup(entry);
            }
            else
            {
                Debug.LogWarning($"[EnemySpawner] Fehler: {req.error}");
            }
        }

        // ── Gruppe spawnen ───────────────────────────────────────────────────
        private void SpawnGroup(SpawnEntry entry)
        {
            GameObject prefab = ResolvePrefab(entry.shipPrefab);
            if (prefab == null)
            {
                Debug.LogWarning($"[EnemySpawner] Kein Prefab für '{entry.shipPrefab}' -- übersprungen.");
                return;
            }

            Debug.Log($"[EnemySpawner] Spawne Gruppe '{entry.displayLabel ?? entry.npcType}': {entry.npcCount}x '{entry.shipPrefab}' @ {entry.center} (Radius {entry.radius}m)");

            // A count of zero or less spawns nothing for this group, but the entry stays in the
            // list.
            for (int i = 0; i < entry.npcCount; i++)
            {
                // The offset is a random point inside a sphere of the group radius, then height is
                // replaced by a fixed band: for center (0, 100, 0) and radius 50, x and z stay
                // within 50 of the center and y falls between 80 and 120 whatever the radius.
                Vector3 pos = entry.center + UnityEngine.Random.insideUnitSphere * entry.radius;
                pos.y = entry.center.y + UnityEngine.Random.Range(-20f, 20f);
                GameObject go = Instantiate(prefab, pos, Quaternion.identity);
                go.name = $"{entry.displayLabel ?? entry.npcType}_{i}";

                // Missing physics is added as a kinematic body without gravity and a 5 m trigger
                // sphere, so physics never pushes the ship but it still has a collider.
                if (go.GetComponent<Rigidbody>() == null)
                {
                    var rb = go.AddComponent<Rigidbody>();
                    rb.useGravity = false; rb.isKinematic = true;
                    Debug.Log($"[EnemySpawner] Rigidbody hinzugefügt für '{go.name}'");
                }
                if (go.GetComponent<Collider>() == null)
                {
                    var col = go.AddComponent<SphereCollider>();
                    col.radius = 5f; col.isTrigger = true;
                    Debug.Log($"[EnemySpawner] SphereCollider hinzugefügt für '{go.name}'");
                }
                if (go.GetComponent<EnemyMovementController>() == null)
                    go.AddComponent<EnemyMovementController>();

                // AI and radar components already on the prefab are reused; only their config, hit
                // points and blip type are set here.
                var ai = go.GetComponent<EnemyAI>();
                if (ai == null)
                    ai = go.AddComponent<EnemyAI>();
                // A fresh config per enemy means no other enemy's settings change; hit points
                // scale from a base of 500, so damageMod 1.5 gives 750.
                var cfg = ScriptableObject.CreateInstance<AIBehaviorConfig>();
                ApplyConfig(cfg, entry);
                ai.config = cfg;
                ai.maxHp  = 500f * entry.damageMod;

                // NameToLayer returns -1 when no Enemy layer is defined, and the prefab's own
                // layer is then kept.
                int enemyLayer = LayerMask.NameToLayer("Enemy");
                if (enemyLayer >= 0) go.layer = enemyLayer;

                var blipMarker = go.GetComponent<RadarBlipMarker>();
                if (blipMarker == null)
                    blipMarker = go.AddComponent<RadarBlipMarker>();
                blipMarker.blipType = RadarBlipType.Enemy;

                // Health may sit on an inactive child. It starts with the AI's hit points, and its
                // death is forwarded as lethal damage so the AI runs its own death path; the null
                // check skips this once the AI object is destroyed.
                var hp = go.GetComponentInChildren<Weapons.Health>(includeInactive: true);
                if (hp != null)
                {
                    hp.Initialize(ai.maxHp);
                    hp.OnDeath += () => { if (ai != null) ai.TakeDamage(float.MaxValue); };
                }
                if (go.GetComponent<Weapons.EnemyWeapon>() == null)
                    Debug.LogWarning($"[EnemySpawner] '{go.name}' hat keine EnemyWeapon-Komponente -- Feind schießt nicht!");

                // Subscribing and recording the AI in both lists is what lets HandleEnemyDied map
                // a death back to its group.
                ai.OnDied += HandleEnemyDied;
                _alive.Add(ai);
                entry.instances.Add(ai);
                Debug.Log($"[EnemySpawner] '{go.name}' gespawnt @ {pos} (Layer: {go.layer})");
            }
        }

        /// <summary>
        /// The group is found by the dead AI's presence in its instances list; a group with zero or
        /// negative respawnSec never respawns.
        /// </summary>
        private void HandleEnemyDied(EnemyAI ai)
        {
            _alive.Remove(ai);
            var entry = _entries.Find(e => e.instances.Contains(ai));
            if (entry != null && entry.respawnSec > 0)
                StartCoroutine(RespawnAfter(entry, ai));
        }

        /// <summary>
        /// The dead AI stays listed for the whole delay, then is swapped for one new enemy; this
        /// coroutine runs on the spawner, so deactivating or destroying the spawner's GameObject
        /// first cancels the respawn.
        /// </summary>
        private IEnumerator RespawnAfter(SpawnEntry entry, EnemyAI died)
        {
            yield return new WaitForSeconds(entry.respawnSec);
            entry.instances.Remove(died);
            SpawnSingle(entry);
        }

        /// <summary>
        /// Same setup as one SpawnGroup iteration, except that height is exactly the center's, the
        /// object keeps its instantiated name and no weapon check is made.
        /// </summary>
        private void SpawnSingle(SpawnEntry entry)
        {
            // If the prefab no longer resolves, the respawn is dropped without a log.
            var prefab = ResolvePrefab(entry.shipPrefab);
            if (prefab == null) return;

            Vector3 pos = entry.center + UnityEngine.Random.insideUnitSphere * entry.radius;
            pos.y = entry.center.y;
            GameObject go = Instantiate(prefab, pos, Quaternion.identity);

            if (go.GetComponent<Rigidbody>() == null)
            {
                var rb = go.AddComponent<Rigidbody>();
                rb.useGravity = false; rb.isKinematic = true;
            }
            if (go.GetComponent<Collider>() == null)
            {
                var col = go.AddComponent<SphereCollider>();
                col.radius = 5f; col.isTrigger = true;
            }
            if (go.GetComponent<EnemyMovementController>() == null)
                go.AddComponent<EnemyMovementController>();

            var ai  = go.GetComponent<EnemyAI>();
            if (ai == null)
                ai = go.AddComponent<EnemyAI>();
            var cfg = ScriptableObject.CreateInstance<AIBehaviorConfig>();
            ApplyConfig(cfg, entry);
            ai.config = cfg;
            ai.maxHp  = 500f * entry.damageMod;

            int enemyLayer = LayerMask.NameToLayer("Enemy");
            if (enemyLayer >= 0) go.layer = enemyLayer;

            var blipMarker = go.GetComponent<RadarBlipMarker>();
            if (blipMarker == null)
                blipMarker = go.AddComponent<RadarBlipMarker>();
            blipMarker.blipType = RadarBlipType.Enemy;

            var hp = go.GetComponentInChildren<Weapons.Health>(includeInactive: true);
            if (hp != null)
            {
                hp.Initialize(ai.maxHp);
                hp.OnDeath += () => { if (ai != null) ai.TakeDamage(float.MaxValue); };
            }

            ai.OnDied += HandleEnemyDied;
            _alive.Add(ai);
            entry.instances.Add(ai);
        }

        // ── Prefab-Auflösung ─────────────────────────────────────────────────
        private GameObject ResolvePrefab(string prefabName)
        {
            // Lookup order: first override with this name and an assigned prefab, then a Resources
            // asset under Enemys/, then the default, which may be null.
            foreach (var m in enemyPrefabOverrides)
                if (m.prefabName == prefabName && m.prefab != null) return m.prefab;

            var fromResources = Resources.Load<GameObject>("Enemys/" + prefabName);
            if (fromResources != null) return fromResources;

            return defaultEnemyPrefab;
        }

        // ── Mapping DB → AIBehaviorConfig ────────────────────────────────────
        private static void ApplyConfig(AIBehaviorConfig cfg, SpawnEntry e)
        {
            // Values are copied one to one, except that the patrol radius is 80 percent of the
            // spawn radius clamped to 50..400: radius 50 gives 40, raised to 50; radius 1000 gives
            // 800, capped at 400.
            cfg.displayName         = e.npcType;
            cfg.detectionRange      = e.detectionRange;
            cfg.attackRange         = e.attackRange;
            cfg.chaseAbandonRange   = e.chaseAbandonRange;
            cfg.fireRateModifier    = e.fireRateMod;
            cfg.damageModifier      = e.damageMod;
            cfg.speedModifier       = e.speedMod;
            cfg.fleeAtHpPercent     = e.fleeAtHpPct;
            cfg.callsForHelp        = e.callsForHelp;
            cfg.helpCallRadius      = e.helpCallRadius;
            cfg.patrolRadius        = Mathf.Clamp(e.radius * 0.8f, 50f, 400f);

            // Matching is exact and case-sensitive; any other name, such as "Aggressive", becomes
            // Patrol.
            cfg.personality = e.personality switch
            {
                "aggressive" => AIPersonality.Aggressive,
                "defensive"  => AIPersonality.Defensive,
                "coward"     => AIPersonality.Coward,
                "suicidal"   => AIPersonality.Suicidal,
                _            => AIPersonality.Patrol
            };

            // Unknown movement styles likewise become Orbit.
            cfg.movementStyle = e.movementStyle switch
            {
                "strafe"     => MovementStyle.Strafe,
                "sniper"     => MovementStyle.Sniper,
                "swarm"      => MovementStyle.Swarm,
                "stationary" => MovementStyle.Stationary,
                _            => MovementStyle.Orbit
            };
        }

        // ── DTO → SpawnEntry ─────────────────────────────────────────────────
        private static SpawnEntry BuildEntry(SpawnDto dto)
        {
            // Null backend strings get defaults here, so ApplyConfig and ResolvePrefab receive a
            // name; only displayLabel may stay null, and the spawn log and object naming then use
            // npcType.
            return new SpawnEntry
            {
                npcType           = dto.npcType ?? "unknown",
                npcCount          = dto.npcCount,
                respawnSec        = dto.respawnSec,
                center            = new Vector3(dto.posX, dto.posY, dto.posZ),
                radius            = dto.radius,
                displayLabel      = dto.displayLabel,
                shipPrefab        = dto.shipPrefab ?? "Enemy_Generic",
                personality       = dto.personality ?? "patrol",
                movementStyle     = dto.movementStyle ?? "orbit",
                detectionRange    = dto.detectionRange,
                attackRange       = dto.attackRange,
                chaseAbandonRange = dto.chaseAbandonRange,
                fireRateMod       = dto.fireRateMod,
                damageMod         = dto.damageMod,
                speedMod          = dto.speedMod,
                fleeAtHpPct       = dto.fleeAtHpPct,
                callsForHelp      = dto.callsForHelp,
                helpCallRadius    = dto.helpCallRadius,
                xpReward          = dto.xpReward,
                creditRewardMin   = dto.creditRewardMin,
                creditRewardMax   = dto.creditRewardMax
            };
        }

        // ── DTOs ─────────────────────────────────────────────────────────────
        [Serializable] private class SpawnResponseWrapper
        {
            public SpawnDto[] items = Array.Empty<SpawnDto>();
        }
        [Serializable] private class SpawnDto
        {
            public int    id;
            public string sectorKey;
            public string spawnType;       // 'mission_post' | 'npc' | 'event' | 'defend'
            public string npcType;
            public int    npcLevel;
            public int    npcCount;        // how many there are in this group
            public int    respawnSec;      // the respawntimer 
            public float  posX, posY, posZ;
            public float  radius;          // Patrol Radius / Encounter Radius
            public string displayLabel;
            public string shipPrefab;
            public string personality;     // custom AI-Behavior
            public string movementStyle;
            public float detectionRange    = 300f;
            public float attackRange       = 150f;
            public float chaseAbandonRange = 600f;
            public float fireRateMod       = 1f;
            public float damageMod         = 1f;  // custom damage
            public float speedMod          = 1f;  // custom speed
            public float fleeAtHpPct;
            public bool  callsForHelp;
            public float helpCallRadius    = 400f;
            public int   xpReward          = 25;
            public int   creditRewardMin   = 10;
            public int   creditRewardMax   = 50;
            public int?  lootTableId;  // loot table id
        }

        /// <summary>
        /// Runtime form of one spawn group; instances holds the enemies attributed to it, including
        /// a dead one until its respawn delay ends.
        /// </summary>
        private class SpawnEntry
        {
            public string npcType        = "";
            public int    npcCount       = 1;
            public int    respawnSec     = 60;
            public Vector3 center;
            public float  radius         = 50f;
            public string displayLabel;
            public string shipPrefab = "Enemy_Generic";
            public string personality    = "patrol";
            public string movementStyle  = "orbit";
            public float detectionRange    = 300f;
            public float attackRange       = 150f;
            public float chaseAbandonRange = 600f;
            public float fireRateMod       = 1f;
            public float damageMod         = 1f;
            public float speedMod          = 1f;
            public float fleeAtHpPct;
            public bool  callsForHelp;
            public float helpCallRadius    = 400f;
            public int   xpReward          = 25;
            public int   creditRewardMin   = 10;
            public int   creditRewardMax   = 50;
            public readonly List<EnemyAI> instances = new List<EnemyAI>();
        }

        /// <summary>
        /// Serializable so name-to-prefab pairs can be edited as an inspector array.
        /// </summary>
        [Serializable]
        public struct PrefabMapping
        {
            public string     prefabName;
            public GameObject prefab;
        }
    }
}
