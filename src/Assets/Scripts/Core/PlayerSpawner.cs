using System;
using BrasaVia.Data;
using BrasaVia.Ship;
using BrasaVia.UI;
using BrasaVia.Weapons;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BrasaVia.Core
{
    /// <summary>
    /// Spawnt das Spieler-Schiff basierend auf Selektion in GameSession.
    /// Nutzt ShipDatabase um das korrekte Prefab zu laden (KEINE Charaktere für Gameplay!).
    /// Erkennt automatisch das Schiff-Modell (Fighter, Interceptor, etc) aus ship_class.
    /// </summary>
    public class PlayerSpawner : MonoBehaviour
    {
        [Header("Ship Database")]
        [Tooltip("Die zentrale Schiffs-Datenbank (enthält alle Ship-Prefabs)")]
        [SerializeField] private ShipDatabase shipDatabase;

        [Header("Fallback (nur für Tests ohne Login)")]
        [Tooltip("Fallback-Prefab falls keine GameSession oder ShipDatabase vorhanden")]
        [SerializeField] private GameObject playerShipPrefab;

        [Header("Spawn Settings")]
        [Tooltip("Fallback-Position falls GameSession keine Spawn-Koordinaten hat")]
        [SerializeField] private Vector3 defaultSpawnPosition = new Vector3(0f, 0f, -200f);

        [Tooltip("Fallback-Rotation (Y-Achse)")]
        [SerializeField] private float defaultSpawnRotationY = 0f;

        [Header("Optional: Spawn-Effekt")]
        [Tooltip("VFX-Prefab für Spawn-Animation (z.B. Warp-Effekt)")]
        [SerializeField] private GameObject spawnEffectPrefab;

        [Tooltip("Audio-Clip beim Spawn (z.B. Hyperspace-Exit)")]
        [SerializeField] private AudioClip spawnSound;

        /// <summary>
        /// Aktuell gespawntes Spieler-Schiff (null wenn noch nicht gespawnt)
        /// </summary>
        public static GameObject CurrentPlayerShip { get; private set; }

        /// <summary>
        /// Zeitpunkt des letzten Player-Spawns (für Recall-Protection)
        /// </summary>
        public static float LastSpawnTime { get; private set; } = -999f;

        /// <summary>
        /// Event das gecatcht wird wenn das Player-Schiff instantiiert wurde.
        /// Enemies nutzen dies um den Spieler zu finden.
        /// </summary>
        private static event Action<GameObject> _onPlayerShipReady;

        /// <summary>
        /// Custom accessors so the private backing event can be raised from AnnounceShipReady while
        /// subscribers still get a replay of an already spawned ship.
        /// </summary>
        public static event Action<GameObject> OnPlayerShipReady
        {
            // A handler added while a ship exists is called once right away and again on every
            // later announce, so handlers must cope with being called more than once.
            add
            {
                _onPlayerShipReady += value;
                // Late-Subscriber bekommt bereits-vorhandenes Ship sofort zugestellt
                if (CurrentPlayerShip != null)
                    value.Invoke(CurrentPlayerShip);
            }
            // Removing only detaches the handler; it never triggers a callback.
            remove => _onPlayerShipReady -= value;
        }

        /// <summary>
        /// Event wenn das Player-Schiff despawnt wird
        /// </summary>
        public static event Action OnPlayerShipDespawned;

        // Interner Aufruf von SpawnPlayer()
        private static void AnnounceShipReady()
        {
            // Only announces a live ship, so handlers never receive null.
            if (CurrentPlayerShip != null)
                _onPlayerShipReady?.Invoke(CurrentPlayerShip);
        }

        private void Start()
        {
            SpawnPlayer();
        }

        /// <summary>
        /// Spawnt das Spieler-Schiff (wird in Start() aufgerufen)
        /// </summary>
        public void SpawnPlayer()
        {
            // Lade Prefab basierend auf GameSession ship_class
            GameObject prefabToSpawn = GetShipPrefab();

            // A null prefab means the ShipDatabase entry, the database default and the Inspector
            // fallback all failed.
            if (prefabToSpawn == null)
            {
                // Als letzten Fallback: erstes vorhandenes GO mit Tag 'Player' in der Szene nutzen
                // (z.B. in Tutorial-Szene direkt platziert statt als Prefab referenziert)
                GameObject sceneShip = GameObject.FindWithTag("Player");
                if (sceneShip != null)
                {
                    Debug.LogWarning($"[PlayerSpawner] Kein Prefab zugewiesen – nutze vorhandenes Scene-GO: {sceneShip.name}\n→ Tipp: Schiff-GO in Assets ziehen um Prefab zu erstellen, dann hier zuweisen.");
                    // This path adopts the scene object as is: no renaming, layer, Health, loadout
                    // or LastSpawnTime update, only camera and announce.
                    CurrentPlayerShip = sceneShip;
                    SetupCamera(sceneShip);
                    AnnounceShipReady();
                    return;
                }
                Debug.LogError("[PlayerSpawner] Kein Schiff-Prefab und kein GO mit Tag 'Player' in der Szene!\n→ Inspector: 'Fallback'-Prefab zuweisen ODER Ship-GO Tag auf 'Player' setzen.");
                // With neither prefab nor tagged object, nothing spawns and no ready event fires.
                return;
            }

            // Alte Instanz entfernen falls vorhanden
            if (CurrentPlayerShip != null)
            {
                Debug.Log("[PlayerSpawner] Alte Player Ship Instanz zerstört.");
                // Destroy is deferred to the end of the frame, so the reference is cleared at once
                // and despawn handlers already see CurrentPlayerShip as null.
                Destroy(CurrentPlayerShip);
                CurrentPlayerShip = null;
                OnPlayerShipDespawned?.Invoke();
            }

            // Spawn-Position: Verwende GameSession.UndockPosition (vor Station, außerhalb Capture-Zone)
            Vector3 spawnPos;
            // Every branch below assigns both spawnPos and spawnRot, so the instantiate call
            // always gets defined values.
            Quaternion spawnRot;

            // PRIORITÄT 1: UndockPosition (Undock vom Hangar außerhalb Capture-Zone)
            if (GameSession.Instance != null && GameSession.Instance.UndockPosition != null)
            {
                // Cleared right after use, so a later SpawnPlayer in the same session falls
                // through to the autosave or other sources.
                spawnPos = GameSession.Instance.UndockPosition.Value;
                spawnRot = Quaternion.Euler(0, GameSession.Instance.LastRotationY, 0);
                Debug.Log($"[PlayerSpawner] 🚀 Undock-Spawn außerhalb Zone: {spawnPos}");
                GameSession.Instance.UndockPosition = null; // einmalig verwenden
            }
            // PRIORITÄT 2: LastPosition (Autosave - bereits in Unity-Koordinaten)
            else if (GameSession.Instance != null && GameSession.Instance.LastPosition != Vector3.zero)
            {
                // A zero vector counts as "no autosave", so a ship saved exactly at the origin
                // falls through to the scene spawn point.
                spawnPos = GameSession.Instance.LastPosition;  // Bereits Unity-Koordinaten, KEINE Konvertierung!
                spawnRot = Quaternion.Euler(0, GameSession.Instance.LastRotationY, 0);
                Debug.Log($"[PlayerSpawner] Spawn aus AutoSave (LastPosition): {spawnPos}, Rotation: {GameSession.Instance.LastRotationY}°");
            }
            // PRIORITÄT 3: Szenen-PlayerSpawnPoint (vom Designer gesetzt - IMMER vor Login-Position)
            else if (GameObject.FindWithTag("PlayerSpawn") is GameObject spawnPoint)
            {
                // PlayerSpawnPoint gehört allen Spielern — individuell streuen um Stapeln bei
                // gleichzeitigem/aufeinanderfolgendem Respawn/Relog zu verhindern.
                spawnPos = ApplySpawnScatter(spawnPoint.transform.position);
                // Rotation comes from the spawn point itself, not LastRotationY; scatter shifts
                // only the position.
                spawnRot = spawnPoint.transform.rotation;
                Debug.Log($"[PlayerSpawner] Spawn an PlayerSpawnPoint (kein AutoSave, gestreut): {spawnPos}");
                
                // Checks the unscattered point, since the scattered spawnPos is almost never
                // exactly zero.
                if (spawnPoint.transform.position == Vector3.zero)
                {
                    Debug.LogWarning($"[PlayerSpawner] ⚠️ PlayerSpawnPoint ist bei (0,0,0)! Das Schiff könnte in anderen Objekten stecken oder unsichtbar sein.");
                    Debug.LogWarning($"[PlayerSpawner] → Tipp: Verschiebe '{spawnPoint.name}' in der Szene auf eine freie Position (z.B. 100, 0, 100)");
                }
            }
            // PRIORITÄT 4: Login-Position aus GameSession (erst nach dem Szenen-PlayerSpawnPoint geprüft)
            else if (GameSession.Instance != null && (GameSession.Instance.SpawnX != 0 || GameSession.Instance.SpawnY != 0 || GameSession.Instance.SpawnZ != 0))
            {
                // SpawnX/Y/Z vom Server sind bereits Weltkoordinaten → direkt verwenden
                spawnPos = ApplySpawnScatter(new Vector3(GameSession.Instance.SpawnX, GameSession.Instance.SpawnY, GameSession.Instance.SpawnZ));
                // Server coordinates are scattered too, because every player logging into the same
                // position would otherwise overlap.
                spawnRot = Quaternion.Euler(0, GameSession.Instance.LastRotationY, 0);
                Debug.Log($"[PlayerSpawner] Spawn aus Server (SpawnX/Y/Z, gestreut): {spawnPos}, Sektor: {GameSession.Instance.SpawnSectorId}");
            }
            // FALLBACK: Letzter Ausweg — Default (gestreut)
            else
            {
                // Example with radius 60: insideUnitCircle (0.5, -0.25) gives offset (30, 0, -15),
                // so the default (0, 0, -200) becomes (30, 0, -215).
                spawnPos = ApplySpawnScatter(defaultSpawnPosition);
                spawnRot = Quaternion.Euler(0, defaultSpawnRotationY, 0);
                Debug.LogWarning($"[PlayerSpawner] Kein PlayerSpawnPoint + keine gespeicherte Position → Default (gestreut) {spawnPos}");
            }

            // Instanziiere Spieler-Schiff
            LastSpawnTime = Time.time; // Recall-Protection timestamp
            // LastSpawnTime is stamped just before this call, so the new ship's Awake and OnEnable
            // already read the new spawn time.
            CurrentPlayerShip = Instantiate(prefabToSpawn, spawnPos, spawnRot);

            // On failure the method returns before tagging, health, loadout, camera and announce,
            // so no ready event fires.
            if (CurrentPlayerShip == null)
            {
                Debug.LogError($"[PlayerSpawner] ⚠️⚠️⚠️ KRITISCH: Instantiate() fehlgeschlagen! Prefab={prefabToSpawn.name}");
                Debug.LogError($"[PlayerSpawner] Mögliche Ursachen: Prefab korrupt, Out-of-Memory, Missing Scripts auf Prefab");
                return;
            }

            // Overwrites the prefab's "(Clone)" name and tag so lookups by name or tag find this
            // instance.
            CurrentPlayerShip.name = "PlayerShip"; // Einheitlicher Name für HUD-Lookup
            CurrentPlayerShip.tag = "Player";

            // Setze Layer auf "Player" damit Enemy-Projektile treffen
            int playerLayerValue = LayerMask.NameToLayer("Player");
            // NameToLayer returns -1 when no layer of that name exists. Only the root object's
            // layer is changed, not its children.
            if (playerLayerValue >= 0)
            {
                CurrentPlayerShip.layer = playerLayerValue;
                Debug.Log($"[PlayerSpawner] Player Layer gesetzt: {playerLayerValue} (Player)");
            }
            else
            {
                Debug.LogWarning($"[PlayerSpawner] Layer 'Player' nicht gefunden! Enemy-Projektile treffen nicht!");
            }

            Debug.Log($"[PlayerSpawner] ✓ Player Ship erstellt: {CurrentPlayerShip.name} | Prefab: {prefabToSpawn.name}");
            Debug.Log($"[PlayerSpawner] 📍 Ship Position NACH Instantiate: {CurrentPlayerShip.transform.position}");

            // Optional: Spawn-Effekt
            if (spawnEffectPrefab != null)
            {
                // The effect always spawns unrotated at the same scattered point as the ship.
                var effect = Instantiate(spawnEffectPrefab, spawnPos, Quaternion.identity);
                Destroy(effect, 3f); // Auto-cleanup nach 3s
            }

            // Optional: Spawn-Sound
            if (spawnSound != null)
            {
                AudioSource.PlayClipAtPoint(spawnSound, spawnPos);
            }

            Debug.Log($"[PlayerSpawner] Player Ship gespawnt: {CurrentPlayerShip.name} @ {spawnPos}");
            Debug.Log($"[PlayerSpawner] Ship aktiv: {CurrentPlayerShip.activeSelf} | Szene: {CurrentPlayerShip.scene.name}");

            // Diagnose: Check Renderer visibility
            var renderers = CurrentPlayerShip.GetComponentsInChildren<Renderer>(true);
            // includeInactive is true, so renderers on inactive children are counted and can push
            // the total above the active count.
            Debug.Log($"[PlayerSpawner] Renderer gefunden: {renderers.Length}");
            if (renderers.Length == 0)
            {
                Debug.LogError($"[PlayerSpawner] ⚠️⚠️⚠️ KRITISCH: Schiff hat KEINE Renderer! Es ist unsichtbar!");
            }
            else
            {
                int activeRenderers = 0;
                foreach (var r in renderers)
                {
                    if (r.enabled && r.gameObject.activeInHierarchy)
                    {
                        activeRenderers++;
                    }
                    else
                    {
                        Debug.LogWarning($"[PlayerSpawner] Renderer deaktiviert: {r.name} (enabled={r.enabled}, active={r.gameObject.activeInHierarchy})");
                    }
                }
                Debug.Log($"[PlayerSpawner] Aktive Renderer: {activeRenderers}/{renderers.Length}");
                if (activeRenderers > 0)
                {
                    var bounds = renderers[0].bounds;
                    Debug.Log($"[PlayerSpawner] Ship Bounds: Center={bounds.center}, Size={bounds.size}");
                }
            }

            // Diagnose: Check ship layer
            Debug.Log($"[PlayerSpawner] Ship Layer: {LayerMask.LayerToName(CurrentPlayerShip.layer)} ({CurrentPlayerShip.layer})");

            // Setze Health-System auf Player Ship
            SetupHealthSystem(CurrentPlayerShip);

            // Wende Waffen-Loadout an (vom Server geladen)
            var weaponSystem = CurrentPlayerShip.GetComponent<WeaponSystem>();
            // Order is health, loadout, camera, then announce, so ready handlers always get a ship
            // with all of these applied.
            if (weaponSystem != null)
            {
                // Passes null when no GameSession exists.
                weaponSystem.ApplyLoadout(GameSession.Instance?.EquippedWeapons);
            }

            // Setup Camera - NACH Waffen-Loadout
            SetupCamera(CurrentPlayerShip);

            // Feuer das Event
            AnnounceShipReady();
        }

        /// <summary>
        /// Fügt Health-Komponente zum Spieler-Schiff hinzu
        /// </summary>
        private void SetupHealthSystem(GameObject ship)
        {
            // Prüfe ob Health bereits vorhanden
            Health health = ship.GetComponent<Health>();
            // Both additions check first, so spawning a prefab that already carries Health or
            // PlayerHealthBridge never adds a second one.
            if (health == null)
            {
                health = ship.AddComponent<Health>();
                Debug.Log("[PlayerSpawner] Health-Komponente hinzugefügt.");
            }

            // PlayerHealthBridge für Tab-Health-Panel hinzufügen
            if (ship.GetComponent<PlayerHealthBridge>() == null)
            {
                ship.AddComponent<PlayerHealthBridge>();
                Debug.Log("[PlayerSpawner] PlayerHealthBridge hinzugefügt.");
            }
        }

        /// <summary>
        /// Setup Follow Camera für Spieler-Schiff
        /// </summary>
        private void SetupCamera(GameObject ship)
        {
            // Finde Camera in Szene
            FollowCamera cam = FindFirstObjectByType<FollowCamera>();
            // With several FollowCameras in the loaded scenes, which one is returned is not
            // defined.
            if (cam != null)
            {
                // shipController stays null when the ship has no MouseSteering.
                cam.target = ship.transform;
                // Setze shipController für 3rd-Person-Rotation
                cam.shipController = ship.GetComponent<MouseSteering>();

                Debug.Log($"[PlayerSpawner] FollowCamera Target gesetzt: {ship.name}");
                Debug.Log($"[PlayerSpawner] Camera Position: {cam.transform.position}");
                Debug.Log($"[PlayerSpawner] Distance Ship↔Camera: {Vector3.Distance(ship.transform.position, cam.transform.position):F2}");
            }
            else
            {
                Debug.LogWarning("[PlayerSpawner] Keine FollowCamera in der Szene gefunden!");
            }

            // Prüfe Main Camera
            var mainCam = Camera.main;
            if (mainCam != null)
            {
                Debug.Log($"[PlayerSpawner] Main Camera: {mainCam.name} @ {mainCam.transform.position}");
                Debug.Log($"[PlayerSpawner] Camera looking at: {mainCam.transform.forward}");
            }
            else
            {
                Debug.LogError("[PlayerSpawner] ⚠️ KEINE Main Camera gefunden! Schiff kann nicht gerendert werden!");
            }

            // Setze Camera direkt auf FreeAimController falls vorhanden
            var freeAimCtrl = ship.GetComponent<FreeAimController>();
            // The aim controller is wired only when both the controller and a FollowCamera exist;
            // otherwise its followCamera stays untouched.
            if (freeAimCtrl != null && cam != null)
            {
                freeAimCtrl.followCamera = cam;
            }
        }

        /// <summary>
        /// Zufälliger Streu-Radius für Spawnpunkte, die für alle Spieler gleich sind
        /// (Default-Position, Login-Position, Szenen-Spawnpunkt).
        /// Undock/AutoSave-Position wird NICHT gestreut (ist schon individuell).
        /// </summary>
        [Tooltip("Zufälliger Streu-Radius (Meter) um Spawnpunkte, die für ALLE Spieler gleich sind " +
                 "(Szenen-Spawnpunkt, Server-Login-Position, Default) — verhindert Stapeln bei " +
                 "mehreren gleichzeitigen Spawns. Gilt NICHT für Undock/AutoSave-Position (schon individuell).")]
        [SerializeField] private float spawnScatterRadius = 60f;

        /// <summary>
        /// Scatters only on the XZ plane; height stays as given.
        /// </summary>
        private Vector3 ApplySpawnScatter(Vector3 basePos)
        {
            // A radius of zero or below disables scattering and returns the point unchanged.
            if (spawnScatterRadius <= 0f) return basePos;
            Vector2 offset = UnityEngine.Random.insideUnitCircle * spawnScatterRadius;
            return basePos + new Vector3(offset.x, 0f, offset.y);
        }

        /// <summary>
        /// Entfernt das Player-Schiff (falls nötig für Neustart)
        /// </summary>
        public static void DespawnPlayer()
        {
            // Static, so it works without a spawner instance in the scene.
            if (CurrentPlayerShip != null)
            {
                Destroy(CurrentPlayerShip);
                // Cleared before the event, so despawn handlers see CurrentPlayerShip as null.
                CurrentPlayerShip = null;
                OnPlayerShipDespawned?.Invoke();
                Debug.Log("[PlayerSpawner] Player Ship despawned.");
            }
        }

        /// <summary>
        /// Holt das Schiff-Prefab von GameSession (NICHT Character!).
        /// Nutzt ShipDatabase um basierend auf GameSession.CurrentShipClass das richtige Schiff zu laden.
        /// </summary>
        private GameObject GetShipPrefab()
        {
            // Lookup order is ship class entry, then the database default, then the Inspector
            // prefab; a missing session or class skips straight to the fallbacks.
            GameSession session = GameSession.Instance;

            // Mit GameSession: Lade Schiff-Prefab aus ShipDatabase basierend auf CurrentShipClass
            if (shipDatabase != null && session != null && !string.IsNullOrEmpty(session.CurrentShipClass))
            {
                // An unknown class only logs a warning and continues to the default.
                GameObject shipPrefab = shipDatabase.GetShipByClass(session.CurrentShipClass);
                if (shipPrefab != null)
                {
                    Debug.Log($"[PlayerSpawner] ✓ Lade Schiff aus Database (Klasse '{session.CurrentShipClass}'): {shipPrefab.name}");
                    Debug.Log($"[PlayerSpawner] Prefab-Check: activeSelf={shipPrefab.activeSelf}, Components={shipPrefab.GetComponents<Component>().Length}");
                    return shipPrefab;
                }
                else
                {
                    Debug.LogWarning($"[PlayerSpawner] [FALLBACK] Kein ShipDatabase-Eintrag für Klasse '{session.CurrentShipClass}'.");
                }
            }

            // FALLBACK 1: ShipDatabase defaultShipPrefab
            if (shipDatabase != null && shipDatabase.defaultShipPrefab != null)
            {
                Debug.LogWarning($"[PlayerSpawner] [FALLBACK] Nutze ShipDatabase.defaultShipPrefab: {shipDatabase.defaultShipPrefab.name}");
                return shipDatabase.defaultShipPrefab;
            }

            // FALLBACK 2: playerShipPrefab aus Inspector (für Tests ohne Login)
            if (playerShipPrefab != null)
            {
                Debug.LogWarning($"[PlayerSpawner] [FALLBACK] Keine GameSession/ShipDatabase - nutze Fallback-Prefab aus Inspector.");
                return playerShipPrefab;
            }

            // Null tells SpawnPlayer to look for a tagged scene object instead.
            return null;
        }
    }
}
