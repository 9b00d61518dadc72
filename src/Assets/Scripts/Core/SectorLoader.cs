/*
 * Loads a game sector into the running scene, either when the game state machine enters
 * LoadingSector or when a caller asks for it directly. It picks one of four sources: a hand-made
 * scene loaded additively, a hybrid of that scene plus backend objects, a layout built only from
 * the backend, or a local template. Backend paths fetch an object list and a spawn list over HTTP
 * with the session's bearer token, resolve prefabs and instantiate them under spawnRoot. Every
 * instance is recorded so the next load can destroy it. The load paths end in CompleteLoading,
 * which raises OnLoadComplete and walks the state machine through InitializingSystems and Ready to
 * Playing, after an optional wait for the zone server's world sync.
 */
using UnityEngine;
using System;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BrasaVia.Network;
using BrasaVia.UI;

namespace BrasaVia.Core
{
    public class SectorLoader : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; a second loader that wakes while one exists destroys its own GameObject
        /// and leaves this reference unchanged.
        /// </summary>
        public static SectorLoader Instance { get; private set; }

        [Header("Backend Settings")]
        [Tooltip("Basis-URL für Backend-API (falls leer: aus PlayerPrefs 'sc_auth_url')")]
        public string backendBaseUrl = "";

        [Header("Prefab-Zuordnung")]
        [Tooltip("Zentrale Prefab-Datenbank (EMPFOHLEN)")]
        public SpaceCluster.Core.PrefabDatabase prefabDatabase;

        [Tooltip("Manuell zugewiesene Prefabs (überschreibt Resources-Lookup, Legacy)")]
        public List<PrefabEntry> objectPrefabs = new List<PrefabEntry>();

        [Header("Sector Templates (Offline-Fallback)")]
        [Tooltip("ScriptableObject Templates wenn Backend nicht erreichbar")]
        public List<SectorTemplate> sectorTemplates = new List<SectorTemplate>();

        [Header("Environment Settings")]
        [Tooltip("Standard-Skybox wenn keine definiert")]
        public Material defaultSkybox;

        [Tooltip("Parent-Transform fuer gespawnte Objekte (falls leer: this.transform)")]
        public Transform spawnRoot;

        [Header("Server-Sync")]
        [Tooltip("Max. Wartezeit (Sekunden) auf das Welt-Roster vom ZoneServer, bevor der Sektor trotzdem betreten wird (Server offline etc.).")]
        public float serverSyncTimeout = 10f;

        /// <summary>
        /// Set at the start of custom-scene and template loads, but by backend loads only after a
        /// non-empty response; Load compares against it to skip reloading, and ClearSpawned resets
        /// it.
        /// </summary>
        private string _currentSectorKey = "";
        /// <summary>
        /// Holds only objects this loader instantiated; objects that belong to a scene are never
        /// added and so are never destroyed by CleanupSpawnedObjects.
        /// </summary>
        private List<GameObject> _spawnedObjects = new List<GameObject>();
        /// <summary>
        /// Keys are either the manual objectKey exactly as entered or lowercased Resources prefab
        /// names; ResolvePrefab looks up the raw objectKey, so Resources entries match only
        /// lowercase keys.
        /// </summary>
        private Dictionary<string, GameObject> _prefabLookup;

        [Serializable]
        public class PrefabEntry
        {
            public GameObject prefab;
            public string objectKey = "";
        }

        [Serializable]
        private class SectorObjectListWrapper
        {
            public SectorObjectDto[] items;
        }

        [Serializable]
        private class SectorObjectDto
        {
            public int id;
            public float posX, posY, posZ, rotY;
            public string objectType = "";
            public string objectKey = "";
            public string displayName = "";
            public float scale = 1f;
            public string metadata = "{}";
        }

        [Serializable]
        private class SectorSpawnListWrapper
        {
            public SectorSpawnDto[] items = Array.Empty<SectorSpawnDto>();
        }

        [Serializable]
        private class SectorSpawnDto
        {
            public int id;
            public float posX, posY, posZ;
            public string spawnType = "";
            public string spawnData = "{}";
            public float scale = 1f;
            public float radius = 50f;
            public string displayLabel = "";
        }

        /// <summary>
        /// Raised with the sector key at the start of CompleteLoading, before any state transition.
        /// </summary>
        public event Action<string> OnLoadComplete;
        /// <summary>
        /// Raised only by LoadFromBackend on a failed request, after the template fallback has run;
        /// because a template load can finish synchronously, subscribers may see OnLoadComplete
        /// before OnLoadFailed for the same attempt.
        /// </summary>
        public event Action<string> OnLoadFailed;

        void Awake()
        {
            // Singleton guard; returning here skips all registration below, so the duplicate never
            // subscribes to state changes.
            if (Instance != null && Instance != this)
            {
                Debug.LogWarning("[SectorLoader] Duplikat gefunden - zerstöre dieses GameObject");
                Destroy(gameObject);
                return;
            }
            Instance = this;

            // Register all custom sector scenes
            foreach (var template in sectorTemplates)
            {
                // Only templates naming a custom scene are registered, giving SceneLoader a
                // sector-key-to-scene mapping before any load starts.
                if (template != null && template.hasCustomScene && !string.IsNullOrEmpty(template.customSceneName))
                {
                    SceneLoader.RegisterSectorScene(template.sectorKey, template.customSceneName);
                    string label = template.isHomeSector ? "[HomeSector]" : "[CustomScene]";
                    Debug.Log($"[SectorLoader] Registriert {label}: '{template.sectorKey}' -> '{template.customSceneName}'");
                }
            }

            // spawnRoot setzen
            if (spawnRoot == null)
            {
                // Spawned objects are parented here, so a loader without an explicit root parents
                // them to itself.
                spawnRoot = transform;
            }

            // Built before any spawn can happen, because ResolvePrefab reads _prefabLookup.
            BuildPrefabLookup();

            if (prefabDatabase != null)
            {
                prefabDatabase.Initialize();
                Debug.Log("[SectorLoader] PrefabDatabase initialisiert.");
            }
            else
            {
                Debug.LogWarning("[SectorLoader] Keine PrefabDatabase zugewiesen - nutze Legacy-System!");
            }

            var gsm = GameStateManager.Instance;
            if (gsm != null)
            {
                // Subscribing here means a LoadingSector transition raised before this Awake is
                // missed; the check below covers that case.
                gsm.OnStateChanged += HandleStateChange;
                Debug.Log("[SectorLoader] Registriert auf GameStateManager.OnStateChanged");

                // If the state machine is already in LoadingSector and SceneLoader is not
                // mid-load, the load is started one frame later instead of waiting for an event
                // that has already fired.
                if (gsm.CurrentState == GameStateManager.GameState.LoadingSector
                    && !SceneLoader.IsLoading)
                {
                    Debug.Log("[SectorLoader] State ist BEREITS LoadingSector - triggere sofortiges Laden!");
                    StartCoroutine(DelayedLoad());
                }
            }
        }

        private System.Collections.IEnumerator DelayedLoad()
        {
            // yield return null resumes on the next frame, after the Awake and Start calls of the
            // current frame have run.
            yield return null;
            // HandleStateChange reads only the new state, so passing LoadingSector for both
            // arguments is enough.
            HandleStateChange(GameStateManager.GameState.LoadingSector, GameStateManager.GameState.LoadingSector);
        }

        void Start()
        {
            Debug.Log("[SectorLoader] Bereit. Warte auf LoadingSector-State.");
        }

        /// <summary>
        /// Unsubscribes so the destroyed loader no longer receives state events, and destroys
        /// everything it spawned.
        /// </summary>
        void OnDestroy()
        {
            var gsm = GameStateManager.Instance;
            if (gsm != null)
                gsm.OnStateChanged -= HandleStateChange;
            CleanupSpawnedObjects();
        }

        /// <summary>
        /// Reacts only to LoadingSector: it moves the machine on to SpawningObjects before loading,
        /// and CompleteLoading later advances it to InitializingSystems.
        /// </summary>
        private void HandleStateChange(GameStateManager.GameState oldState, GameStateManager.GameState newState)
        {
            if (newState == GameStateManager.GameState.LoadingSector)
            {
                Debug.Log("[SectorLoader] State -> LoadingSector, starte automatisches Laden...");
                GameStateManager.Instance?.TransitionTo(GameStateManager.GameState.SpawningObjects, "SectorLoader starting");
                LoadCurrentSector();
            }
        }

        /// <summary>
        /// Same two steps as HandleStateChange without a state check; like LoadCurrentSector it
        /// ignores _currentSectorKey, so each call loads again.
        /// </summary>
        public void TriggerSectorLoad()
        {
            Debug.Log("[SectorLoader] TriggerSectorLoad() -- starte Sektor-Setup nach SceneLoader.DoLoad");
            GameStateManager.Instance?.TransitionTo(GameStateManager.GameState.SpawningObjects, "TriggerSectorLoad");
            LoadCurrentSector();
        }

        /// <summary>
        /// Chooses the key as CurrentSectorKey, then SpawnSectorId, then the fallback sector. For
        /// example, with CurrentSectorKey "" and SpawnSectorId "x", sector "x" is loaded. A
        /// matching template with a custom scene takes the scene path. A template without one still
        /// goes to the backend first and is used only if that request fails or returns nothing.
        /// </summary>
        public void LoadCurrentSector()
        {
            var session = GameSession.Instance;

            if (session == null)
            {
                Debug.LogError("[SectorLoader] Keine GameSession gefunden! Vermutlich wurde Boot.unity übersprungen.");
                Debug.LogError("[SectorLoader] LÖSUNG: Starte das Spiel immer aus Boot.unity (File -> Build Settings -> Boot als erste Scene).");
                
                // FALLBACK: GameSession mit Sektor alpha-prime erstellen
                Debug.LogWarning("[SectorLoader] Erstelle FALLBACK GameSession für Test-Zwecke...");
                var fallbackObj = new GameObject("[FallbackGameSession]");
                session = fallbackObj.AddComponent<GameSession>();
                session.CurrentSectorKey = "alpha-prime";
                Debug.LogWarning("[SectorLoader] [!]️ Fallback GameSession erstellt - nur für Tests! In Production MUSS Boot.unity gestartet werden.");
            }

            // Empty and null are both treated as missing, so an empty CurrentSectorKey falls
            // through to SpawnSectorId.
            string sectorKey = session.CurrentSectorKey;
            if (string.IsNullOrEmpty(sectorKey))
                sectorKey = session.SpawnSectorId;

            if (string.IsNullOrEmpty(sectorKey))
            {
                Debug.LogWarning("[SectorLoader] CurrentSectorKey ist leer - verwende Fallback");
                LoadFallbackSector();
                return;
            }

            Debug.Log($"[SectorLoader] Lade Sektor: '{sectorKey}' | Templates: {sectorTemplates.Count} | Prefabs: {_prefabLookup?.Count ?? 0}");

            // 1. Template mit Custom Scene suchen (STARTLOGIK - höchste Priorität)
            var customTemplate = sectorTemplates.FirstOrDefault(t => t.sectorKey == sectorKey);
            if (customTemplate != null)
            {
                Debug.Log($"[SectorLoader] Template gefunden: '{customTemplate.displayName}' | hasCustomScene={customTemplate.hasCustomScene} | hybridBackendSpawn={customTemplate.hybridBackendSpawn}");

                if (customTemplate.hasCustomScene && !string.IsNullOrEmpty(customTemplate.customSceneName))
                {
                    LoadCustomScene(customTemplate);
                    return;
                }
            }
            else
            {
                Debug.Log($"[SectorLoader] Kein Template für '{sectorKey}' -> lade prozedural aus Backend.");
            }

            // 2. Versuche vom Backend zu laden (Prozedurale Sektoren!)
            StartCoroutine(LoadFromBackend(sectorKey));
        }


        /// <summary>
        /// Laedt einen Sektor direkt per Key, ohne den Umweg ueber die GameSession.
        /// Ist der Sektor bereits geladen, passiert nichts.
        /// </summary>
        public void Load(string sectorKey)
        {
            // Skips only an exact match with the last loaded key. It also never moves the state
            // machine to SpawningObjects, although CompleteLoading still requests
            // InitializingSystems afterwards.
            if (sectorKey == _currentSectorKey) return;
            // Clears before choosing a path, so the old objects are gone even while the backend
            // request below is still pending.
            CleanupSpawnedObjects();

            var customTemplate = sectorTemplates.FirstOrDefault(t => t.sectorKey == sectorKey);
            if (customTemplate != null && customTemplate.hasCustomScene && !string.IsNullOrEmpty(customTemplate.customSceneName))
            {
                LoadCustomScene(customTemplate);
                return;
            }
            StartCoroutine(LoadFromBackend(sectorKey));
        }

        /// <summary>
        /// Entfernt alle vom Loader gespawnten Objekte und setzt den aktuellen Sektor-Key zurueck.
        /// </summary>
        public void ClearSpawned()
        {
            // Resetting the key makes a following Load with the same key run in full again.
            CleanupSpawnedObjects();
            _currentSectorKey = "";
        }

        /// <summary>
        /// Three cases. A hybrid template always goes through LoadHybrid, which makes its own scene
        /// check. A plain custom scene is loaded additively unless this loader's own scene already
        /// has that name. In that case loading completes at once with nothing spawned.
        /// </summary>
        private void LoadCustomScene(SectorTemplate template)
        {
            _currentSectorKey = template.sectorKey;
            CleanupSpawnedObjects();

            Scene current = gameObject.scene;
            // Compares only the scene that holds this loader's GameObject, not other loaded
            // scenes.
            bool inSector = current.name == template.customSceneName;

            if (template.hybridBackendSpawn)
            {
                // HYBRID: handmade scene + backend objects
                Debug.Log($"[SectorLoader] *** HYBRID MODUS: {template.displayName} ***");
                Debug.Log($"[SectorLoader] Szene=Handgemacht | Asteroiden/Gegner=Backend");
                StartCoroutine(LoadHybrid(template));
            }
            else if (!inSector)
            {
                // STANDARD CUSTOM SCENE
                Debug.Log($"[SectorLoader] *** CUSTOM SCENE: {template.customSceneName} ***");
                StartCoroutine(LoadCustomSceneThenComplete(template));
                Debug.Log($"[SectorLoader] HINWEIS: PlayerSpawn und Environment aus der Szene selbst!");
            }
            else
            {
                // Bereits in der richtigen Szene
                Debug.Log($"[SectorLoader] Szene '{template.customSceneName}' bereits geladen -- spawne nur Objekte.");
                CompleteLoading(template.sectorKey);
            }
        }

        /// <summary>
        /// Waits for the additive load to finish before completing; lighting and player spawn come
        /// from the loaded scene itself, and no atmosphere preset is applied here.
        /// </summary>
        private IEnumerator LoadCustomSceneThenComplete(SectorTemplate template)
        {
            yield return SceneManager.LoadSceneAsync(template.customSceneName, LoadSceneMode.Additive);
            CompleteLoading(template.sectorKey);
        }

        /// <summary>
        /// Loads the hand-made scene if needed, then adds backend content. Server-managed sectors
        /// get only waypoint spawns. Other sectors get the three dynamic object types, the
        /// jump-gate map and all world spawns.
        /// </summary>
        private IEnumerator LoadHybrid(SectorTemplate template)
        {
            Scene currentScene = gameObject.scene;
            if (currentScene.name != template.customSceneName)
            {
                // Loaded additively, so the loader's own scene and its objects stay alive.
                AsyncOperation loadOp = SceneManager.LoadSceneAsync(template.customSceneName, LoadSceneMode.Additive);
                yield return loadOp;
                Debug.Log($"[SectorLoader] Szene '{template.customSceneName}' additiv geladen.");
            }
            else Debug.Log($"[SectorLoader] Bereits in '{template.customSceneName}' -- kein additives Laden nötig.");

            // This branch never fetches sector_objects and never calls ReadGates, so the session's
            // gate map is left as it was.
            if (WorldEntityManager.IsServerManagedSector(template.sectorKey))
            {
                // Server-verwaltete Sektoren: KEINE lokalen Dynamik-Spawns. Der ZoneServer
                // repliziert die Welt; lokal werden nur die statischen Welt-Spawns geladen.
                Debug.Log($"[SectorLoader] Sektor '{template.sectorKey}' ist server-verwaltet — keine lokalen Dynamik-Spawns (Server repliziert die Welt).");
                string staticUrl = string.IsNullOrEmpty(backendBaseUrl)
                    ? PlayerPrefs.GetString("sc_auth_url", "https://auth.backend.example")
                    : backendBaseUrl;
                yield return LoadWorldSpawnsFromBackend(template.sectorKey, staticUrl, staticOnly: true);

                BrasaVia.Environment.AtmosphereController.Instance?.Apply(template.sectorKey);
                CompleteLoading(template.sectorKey);
                yield break;
            }

            string baseUrl = string.IsNullOrEmpty(backendBaseUrl)
                ? PlayerPrefs.GetString("sc_auth_url", "https://auth.backend.example")
                : backendBaseUrl;

            string url = $"{baseUrl}/sectors/{Uri.EscapeDataString(template.sectorKey)}/objects";
            Debug.Log($"[SectorLoader] Hybrid: Lade von {url}");

            using (UnityWebRequest www = UnityWebRequest.Get(url))
            {
                www.SetRequestHeader("Authorization", "Bearer " + GameSession.Instance?.Token);
                // Request timeout in seconds; a timeout counts as a non-success result and takes
                // the error branch below.
                www.timeout = 10;
                yield return www.SendWebRequest();

                if (www.result != UnityWebRequest.Result.Success)
                {
                    // A 404 counts as normal and continues to the world spawns. Any other failure
                    // completes immediately with only the scene, skipping world spawns and the
                    // atmosphere preset.
                    if (www.responseCode == 404)
                    {
                        // Szene selbst traegt die Objekte -> kein Warning-Spam (404 ist hier normal).
                        Debug.Log($"[SectorLoader] Hybrid: Keine sector_objects für '{template.sectorKey}' (404) — lade World-Spawns.");
                    }
                    else
                    {
                        Debug.LogWarning($"[SectorLoader] Hybrid: Backend nicht erreichbar ({www.error}) - nur Szene aktiv.");
                        CompleteLoading(template.sectorKey);
                        yield break;
                    }
                }
                else
                {
                    // Nur dynamische Objekte vom Backend spawnen
                    var wrapper = JsonUtility.FromJson<SectorObjectListWrapper>("{\"items\":" + www.downloadHandler.text + "}");
                    if (wrapper?.items != null)
                    {
                        int spawned = 0;
                        foreach (var obj in wrapper.items)
                        {
                            // Nur asteroid_field, enemy_spawn und resource_node kommen vom Backend
                            if (obj.objectType != "asteroid_field" && obj.objectType != "enemy_spawn" &&
                                obj.objectType != "resource_node")
                            {
                                Debug.Log($"[SectorLoader] Hybrid: Überspringe '{obj.objectKey}' ({obj.objectType}) - kommt aus Szene.");
                                continue;
                            }
                            SpawnObjectFromDTO(obj);
                            spawned++;
                        }
                        Debug.Log($"[SectorLoader] Hybrid: {spawned} dynamische Objekte aus Backend gespawnt.");
                        // Gets the full unfiltered list, so jump gates that the scene itself
                        // provides are still mapped to their target sectors.
                        yield return ReadGates(wrapper.items);
                    }
                }

                // Welt-Schicht (Gates, Portale, ...) aus dem Backend laden
                yield return LoadWorldSpawnsFromBackend(template.sectorKey, baseUrl);
            }

            BrasaVia.Environment.AtmosphereController.Instance?.Apply(template.sectorKey);
            CompleteLoading(template.sectorKey);
        }

        /// <summary>
        /// On request failure it falls back to the templates and then raises OnLoadFailed. On an
        /// empty or unparsable list it falls back silently. Otherwise it replaces the previous
        /// objects, spawns every entry, maps gates, adds world spawns, applies the atmosphere and
        /// completes.
        /// </summary>
        private IEnumerator LoadFromBackend(string sectorKey)
        {
            Debug.Log($"[SectorLoader] Versuche Sektor '{sectorKey}' vom Backend zu laden...");

            string baseUrl = string.IsNullOrEmpty(backendBaseUrl)
                ? PlayerPrefs.GetString("sc_auth_url", "https://auth.backend.example")
                : backendBaseUrl;

            string url = $"{baseUrl}/sectors/{Uri.EscapeDataString(sectorKey)}/objects";
            Debug.Log($"[SectorLoader] Backend-URL: {url}");

            using (UnityWebRequest www = UnityWebRequest.Get(url))
            {
                www.SetRequestHeader("Authorization", "Bearer " + GameSession.Instance?.Token);
                www.timeout = 10;
                yield return www.SendWebRequest();

                if (www.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning($"[SectorLoader] Backend-Fehler für '{sectorKey}': {www.error}");
                    Debug.Log("[SectorLoader] Fallback zu lokalen Templates...");
                    LoadFromTemplate(sectorKey);
                    OnLoadFailed?.Invoke(www.error);
                    yield break;
                }

                var wrapper = JsonUtility.FromJson<SectorObjectListWrapper>("{\"items\":" + www.downloadHandler.text + "}");
                // An empty array is handled like a missing one: the template for this key is used,
                // or the fallback sector if there is none.
                if (wrapper?.items == null || wrapper.items.Length == 0)
                {
                    Debug.LogWarning($"[SectorLoader] Leere Response für '{sectorKey}' - verwende Template");
                    LoadFromTemplate(sectorKey);
                    yield break;
                }

                // Key and cleanup change only once usable data has arrived, so a failed request
                // leaves the earlier objects in place for the template path to clear.
                _currentSectorKey = sectorKey;
                CleanupSpawnedObjects();

                Debug.Log($"[SectorLoader] Backend-Daten erhalten: {wrapper.items.Length} Objekte");

                foreach (var obj in wrapper.items)
                    SpawnObjectFromDTO(obj);
                yield return ReadGates(wrapper.items);

                yield return LoadWorldSpawnsFromBackend(sectorKey, baseUrl);

                BrasaVia.Environment.AtmosphereController.Instance?.Apply(sectorKey);
                Debug.Log($"[SectorLoader] Sektor '{sectorKey}' erfolgreich vom Backend geladen!");
                CompleteLoading(sectorKey);
            }
        }

        /// <summary>
        /// Ergaenzt das sector_objects-Layout um server-autoritative
        /// Welt-Spawns von GET /sectors/{key}/spawns.
        /// Best-effort — Fehler werden geloggt, blockieren aber nicht den Sektor-Load.
        /// NPC-Spawns gehoeren dem Server und werden nie lokal gespawnt.
        /// staticOnly: nur Waypoints werden gespawnt.
        /// </summary>
        private IEnumerator LoadWorldSpawnsFromBackend(string sectorKey, string baseUrl, bool staticOnly = false)
        {
            // Best-effort: a failed request logs a warning and ends without spawning, and the
            // caller goes on to complete the load.
            string url = $"{baseUrl}/sectors/{Uri.EscapeDataString(sectorKey)}/spawns";
            using (UnityWebRequest www = UnityWebRequest.Get(url))
            {
                www.SetRequestHeader("Authorization", "Bearer " + GameSession.Instance?.Token);
                www.timeout = 10;
                yield return www.SendWebRequest();

                if (www.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning($"[SectorLoader] World-Spawns Fehler für '{sectorKey}': {www.error}");
                    yield break;
                }

                var wrapper = JsonUtility.FromJson<SectorSpawnListWrapper>("{\"items\":" + www.downloadHandler.text + "}");
                if (wrapper?.items == null) yield break;

                int spawned = 0;
                foreach (var sp in wrapper.items)
                {
                    // server-repliziert (ZoneClient): NPC-Spawns gehoeren dem Server, nicht lokal
                    if (sp.spawnType == "npc") continue;

                    // staticOnly (server-verwaltete Sektoren): nur Waypoints
                    if (staticOnly && sp.spawnType != "waypoint")
                        continue;

                    // Both objectType and objectKey take the spawn type, so prefab lookup goes by
                    // spawn type. An empty label falls back to the spawn type, rotation is always
                    // 0, and a scale of 0 or less becomes 1 (for example -2 becomes 1, while 2.5
                    // stays 2.5).
                    var dto = new SectorObjectDto
                    {
                        id = sp.id,
                        objectType = sp.spawnType,
                        objectKey = sp.spawnType,
                        displayName = string.IsNullOrEmpty(sp.displayLabel) ? sp.spawnType : sp.displayLabel,
                        posX = sp.posX, posY = sp.posY, posZ = sp.posZ,
                        rotY = 0f,
                        scale = sp.scale > 0f ? sp.scale : 1f,
                        metadata = sp.spawnData,
                    };
                    SpawnObjectFromDTO(dto);
                    spawned++;
                }
                Debug.Log($"[SectorLoader] {spawned} World-Spawns geladen für '{sectorKey}'");
            }
        }

        /// <summary>
        /// Sprungtore des Sektors (auch die, die die Szene traegt) fuer GameSession.GetTargetSector:
        /// Gate-Name → ID des Ziel-Sektors (metadata target_sector) aus der Sektor-Liste.
        /// </summary>
        private IEnumerator ReadGates(SectorObjectDto[] items)
        {
            // Without a session nothing happens. Otherwise the map is cleared first, so a sector
            // without gates leaves no gates from the previous sector behind.
            var gates = GameSession.Instance?.SectorGates;
            if (gates == null) yield break;
            gates.Clear();
            var jumpGates = items.Where(o => o.objectType == "jump_gate").ToList();
            if (jumpGates.Count == 0) yield break;
            // The sector list is fetched only when at least one jump_gate exists; WaitUntil checks
            // the task once per frame until it completes.
            var sectors = BackendAPI.GetSectorsAsync();
            yield return new WaitUntil(() => sectors.IsCompleted);
            foreach (var obj in jumpGates)
            {
                // Maps gate key to the target sector's numeric id. For example, a gate "gate_a"
                // whose metadata names target "beta", where the list has beta with id 7, gives
                // gates["gate_a"] = 7. Targets missing from the list are skipped.
                string target = SpaceCluster.Core.MetadataFactory.Parse<SpaceCluster.Core.JumpGateMetadata>(obj.metadata).target_sector;
                var sector = sectors.Result.Find(s => s.sectorKey == target);
                if (sector != null) gates[obj.objectKey] = sector.id;
            }
        }

        /// <summary>
        /// Falls back to the first template when no template matches the key.
        /// </summary>
        private void LoadFromTemplate(string sectorKey)
        {
            var template = sectorTemplates.FirstOrDefault(s => s.sectorKey == sectorKey);
            if (template != null)
            {
                Debug.Log($"[SectorLoader] Lade Sektor '{sectorKey}' aus Template: {template.displayName}");
                LoadSectorFromTemplate(template);
            }
            else
            {
                Debug.LogWarning($"[SectorLoader] Kein Template für '{sectorKey}' gefunden");
                LoadFallbackSector();
            }
        }

        /// <summary>
        /// The last step of the fallback chain: the first template if any exist, otherwise the
        /// current scene is left unchanged and loading completes anyway so the state machine does
        /// not stall.
        /// </summary>
        private void LoadFallbackSector()
        {
            if (sectorTemplates.Count > 0)
            {
                Debug.Log($"[SectorLoader] Lade Fallback-Sektor: {sectorTemplates[0].displayName}");
                LoadSectorFromTemplate(sectorTemplates[0]);
            }
            else
            {
                // Keine Templates - Szene hat bereits Environment-Objekte!
                // WICHTIG: CompleteLoading() aufrufen damit Spiel weiterläuft!
                Debug.LogWarning("[SectorLoader] Keine Templates verfügbar — Szene läuft as-is, State-Machine wird fortgesetzt.");
                // Only a null key or a missing session becomes "unknown"; an empty
                // CurrentSectorKey is passed on as an empty string.
                string fallbackKey = GameSession.Instance?.CurrentSectorKey ?? "unknown";
                CompleteLoading(fallbackKey);
            }
        }

        private void LoadSectorFromTemplate(SectorTemplate template)
        {
            // Prüfe ob Template eine Custom Scene hat
            if (template.hasCustomScene)
            {
                // Templates with a custom scene are handed over to LoadCustomScene, which can also
                // be reached from the backend-failure fallback.
                Debug.LogWarning($"[SectorLoader] Template '{template.sectorKey}' ist Custom-Scene - sollte LoadCustomScene() nutzen!");
                LoadCustomScene(template);
                return;
            }

            _currentSectorKey = template.sectorKey;
            CleanupSpawnedObjects();

            Debug.Log($"[SectorLoader] Template-Modus: {template.displayName} ({template.sectorKey})");

            // Environment is applied before spawning and again after spawning when no
            // AtmosphereController exists; when one exists, its preset for this key is applied
            // last and takes precedence.
            SetupEnvironmentFromTemplate(template);

            foreach (var objSpawn in template.spawnObjects)
            {
                if (objSpawn.prefab == null)
                {
                    Debug.LogWarning($"[SectorLoader] Kein Prefab für '{objSpawn.objectKey}' ({objSpawn.objectType})");
                    continue;
                }

                // Template objects get only position, Y rotation and uniform scale; unlike backend
                // objects they get no SectorObject component and no InitFromServer call.
                Vector3 pos = objSpawn.position;
                Quaternion rot = Quaternion.Euler(0f, objSpawn.rotationY, 0f);
                GameObject go = Instantiate(objSpawn.prefab, pos, rot, spawnRoot);

                // Named type_key; for example type "station" with key "hub" gives "station_hub".
                go.name = $"{objSpawn.objectType}_{objSpawn.objectKey}";
                go.transform.localScale = Vector3.one * objSpawn.scale;

                _spawnedObjects.Add(go);
            }

            // Environment zuletzt anwenden
            if (BrasaVia.Environment.AtmosphereController.Instance != null)
                BrasaVia.Environment.AtmosphereController.Instance.Apply(template.sectorKey);
            else
                SetupEnvironmentFromTemplate(template); // Fallback wenn Atmosphere fehlt

            Debug.Log($"[SectorLoader] Template '{template.displayName}' geladen - {template.spawnObjects.Count} Objekte");

            // Wichtig: CompleteLoading() nach Template-Load aufrufen!
            CompleteLoading(template.sectorKey);
        }

        /// <summary>
        /// Objects with no resolvable prefab are skipped with a warning, so one bad entry does not
        /// stop the others.
        /// </summary>
        private void SpawnObjectFromDTO(SectorObjectDto obj)
        {
            GameObject prefab = ResolvePrefab(obj.objectKey, obj.objectType);
            if (prefab == null)
            {
                Debug.LogWarning($"[SectorLoader] Kein Prefab für '{obj.objectKey}' (Typ: {obj.objectType}) -- übersprungen.");
                return;
            }

            Vector3 pos = new Vector3(obj.posX, obj.posY, obj.posZ);
            Quaternion rot = Quaternion.Euler(0f, obj.rotY, 0f);
            // Instantiated at world position and rotation under spawnRoot.
            GameObject go = Instantiate(prefab, pos, rot, spawnRoot);

            // Wichtig: Objekt inaktiv erstellen, damit Init() vor der Aktivierung laeuft!
            go.SetActive(false);

            // Named key_id, for example key "asteroid_field" with id 12 gives "asteroid_field_12",
            // so repeated keys stay distinguishable.
            go.name = $"{obj.objectKey}_{obj.id}";
            go.transform.localScale = Vector3.one * obj.scale;

            // SectorObject-Komponente anhängen
            var sectorObj = go.GetComponent<BrasaVia.Environment.SectorObject>();
            // A SectorObject already on the prefab is reused instead of adding a second one.
            if (sectorObj == null) sectorObj = go.AddComponent<BrasaVia.Environment.SectorObject>();
            sectorObj.Init(obj.id, obj.objectType, obj.objectKey, obj.displayName, obj.metadata);

            // IServerInitializable-Komponenten mit Server-Metadata befüllen.
            var initialisers = go.GetComponents<BrasaVia.Network.IServerInitializable>();
            // Each initializer has its own try block, so one failing component does not keep the
            // others from running or keep the object inactive.
            foreach (var initable in initialisers)
            {
                try
                {
                    initable.InitFromServer(obj.metadata);
                }
                catch (Exception ex)
                {
                    // Ein einzelner Fehler darf den Spawn nicht abbrechen:
                    // SetActive(true) muss zwingend laufen.
                    Debug.LogError($"[SectorLoader] InitFromServer Fehler auf '{go.name}' ({initable.GetType().Name}): {ex.Message}");
                }
            }

            go.SetActive(true);

            // Registered only after activation, so CleanupSpawnedObjects destroys it on the next
            // load.
            _spawnedObjects.Add(go);
            Debug.Log($"[SectorLoader] Spawned: {obj.objectKey} (Typ: {obj.objectType}) @ {pos}");
        }

        /// <summary>
        /// Tries three sources in order and returns the first hit: the database with key and type,
        /// then the legacy dictionary by key alone, then Resources at SectorObjects/ plus the key.
        /// For example, key "rock" missing from the first two sources would load
        /// Resources/SectorObjects/rock. A null result makes the caller skip the object.
        /// </summary>
        private GameObject ResolvePrefab(string objectKey, string objectType)
        {
            // PRIORITÄT 1: Zentrale PrefabDatabase (EMPFOHLEN)
            if (prefabDatabase != null)
            {
                var prefab = prefabDatabase.GetPrefab(objectKey, objectType);
                if (prefab != null)
                    return prefab;
            }

            // PRIORITÄT 2: Dictionary-Lookup (Legacy)
            if (_prefabLookup != null && _prefabLookup.TryGetValue(objectKey, out var legacyPrefab))
                return legacyPrefab;

            // PRIORITÄT 3: Resources.Load als letzter Fallback
            var fromResources = Resources.Load<GameObject>($"SectorObjects/{objectKey}");
            if (fromResources != null)
                return fromResources;

            Debug.LogWarning($"[SectorLoader] Kein Prefab für '{objectKey}' (Typ: '{objectType}'). In PrefabDatabase eintragen.");
            return null;
        }

        private void SetupEnvironmentDefaults(string sectorKey = "")
        {
            // Wenn ein Sektor-Key vorhanden ist: nutze den registrierten Sector-Preset.
            // Sonst plain defaults (z. B. für Fallback-Loader ohne bekannten Sektor).
            if (!string.IsNullOrEmpty(sectorKey))
            {
                BrasaVia.Environment.AtmosphereController.Instance?.Apply(sectorKey);
            }
            else
            {
                BrasaVia.Environment.AtmosphereController.Instance?.ApplyDefaults();
            }
        }

        /// <summary>
        /// With overrideEnvironment off, the scene's own lighting stays untouched. With it on, the
        /// skybox is taken from the template, else the default skybox, else left as it is; ambient
        /// colour and sun rotation are always set.
        /// </summary>
        private void SetupEnvironmentFromTemplate(SectorTemplate template)
        {
            if (!template.overrideEnvironment)
            {
                Debug.Log("[SectorLoader] Template nutzt Scene-Environment");
                return;
            }

            Debug.Log("[SectorLoader] Override Environment aus Template");

            if (template.skyboxMaterial != null)
                RenderSettings.skybox = template.skyboxMaterial;
            else if (defaultSkybox != null)
                RenderSettings.skybox = defaultSkybox;

            RenderSettings.ambientLight = template.ambientColor;

            Light sun = RenderSettings.sun;
            // Rotation is applied only when RenderSettings has a sun light.
            if (sun != null)
                sun.transform.rotation = Quaternion.Euler(template.sunRotation);

            if (template.customVolumeProfile != null)
            {
                // Takes whichever Volume FindAnyObjectByType returns; with several volumes in the
                // scene, which one receives the profile is not defined.
                var volume = FindAnyObjectByType<UnityEngine.Rendering.Volume>();
                if (volume != null)
                {
                    volume.profile = template.customVolumeProfile;
                    Debug.Log($"[SectorLoader] Volume Profile: {template.customVolumeProfile.name}");
                }
            }
        }

        /// <summary>
        /// The null check skips objects already destroyed elsewhere; Destroy takes effect at the
        /// end of the frame, so the objects still exist for the rest of the current frame.
        /// </summary>
        private void CleanupSpawnedObjects()
        {
            foreach (var obj in _spawnedObjects)
            {
                if (obj != null)
                    Destroy(obj);
            }
            _spawnedObjects.Clear();
        }

        /// <summary>
        /// Manual entries take precedence. Resources/SectorObjects is scanned only when no manual
        /// entry is usable, and those prefabs are keyed by lowercased name.
        /// </summary>
        private void BuildPrefabLookup()
        {
            _prefabLookup = new Dictionary<string, GameObject>();
            foreach (var entry in objectPrefabs)
            {
                if (entry.prefab != null && !string.IsNullOrEmpty(entry.objectKey))
                    _prefabLookup[entry.objectKey] = entry.prefab;
            }

            // Automatisches Laden aus Resources falls kein manuelles Prefab zugewiesen
            if (_prefabLookup.Count == 0)
            {
                var allPrefabs = Resources.LoadAll<GameObject>("SectorObjects");
                foreach (var p in allPrefabs)
                    _prefabLookup[p.name.ToLower()] = p;
                if (allPrefabs.Length > 0)
                    Debug.Log($"[SectorLoader] {allPrefabs.Length} Prefabs aus Resources/SectorObjects geladen.");
            }

            Debug.Log($"[SectorLoader] Prefab-Lookup gebaut: {_prefabLookup.Count} Einträge");
        }

        /// <summary>
        /// Without a GameStateManager only the event fires. Otherwise the machine goes to
        /// InitializingSystems at once, and the coroutine advances it to Ready and then Playing.
        /// </summary>
        private void CompleteLoading(string sectorKey)
        {
            OnLoadComplete?.Invoke(sectorKey);

            // GameStateManager Transitions:
            // 1. SpawningObjects -> InitializingSystems
            // 2. InitializingSystems -> Ready
            // 3. Ready -> Playing
            var gsm = GameStateManager.Instance;
            if (gsm != null)
            {
                gsm.TransitionTo(GameStateManager.GameState.InitializingSystems, "Sector spawning complete");
                StartCoroutine(TransitionToPlayingState());
            }
        }

        /// <summary>
        /// Waits half a second, then, if both network singletons exist and BeginSectorConnect
        /// returns true, waits for world sync for at most serverSyncTimeout seconds. Then it moves
        /// to Ready and, 0.1 seconds later, to Playing.
        /// </summary>
        private IEnumerator TransitionToPlayingState()
        {
            // Kurze Verzögerung für System-Initialisierung
            yield return new WaitForSeconds(0.5f);

            // Server-Sync: Erst betreten wir den Sektor (verbinden) und warten dann,
            // bis die Welt synchronisiert ist (ZoneClient.IsWorldSynced). Nur wenn der
            // Server unerreichbar / time-out ist, betreten wir den Sektor trotzdem.
            var net = SectorNetworkController.Instance;
            var zone = ZoneClient.Instance;
            if (net != null && zone != null && net.BeginSectorConnect())
            {
                LoadingScreenController.Instance?.SetSubText("Synchronisiere Welt mit Server...");
                float timeout = serverSyncTimeout;
                // Decrements once per frame; with the default 10 s at 60 frames per second that is
                // about 600 frames before the sector is entered without a full world sync.
                while (!zone.IsWorldSynced && timeout > 0f)
                {
                    timeout -= Time.unscaledDeltaTime;
                    yield return null;
                }

                if (zone.IsWorldSynced)
                    Debug.Log("[SectorLoader] Server-Welt synchronisiert — betrete Sektor.");
                else
                    Debug.LogWarning($"[SectorLoader] Server-Sync Timeout ({serverSyncTimeout}s) — betrete Sektor ohne vollständiges Welt-Roster (Server offline?).");
            }

            // Reached in every case (synced, timed out, or no connection attempted), so the player
            // always gets control when the state manager exists.
            var stateManager = GameStateManager.Instance;
            stateManager?.TransitionTo(
                GameStateManager.GameState.Ready,
                "Systems initialized");

            yield return new WaitForSeconds(0.1f);

            stateManager?.TransitionTo(
                GameStateManager.GameState.Playing,
                "Gameplay started");

            Debug.Log("[SectorLoader] [OK] Sector fully loaded - Player has control!");
        }
    }
}
