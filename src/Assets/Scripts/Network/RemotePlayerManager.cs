/*
 * Keeps one ghost object per foreign player id and keeps it in step with the zone's WorldState
 * ticks. SpawnRemotePlayer builds a ghost from the prefab that matches the ship class. It disables
 * the prefab's own behaviours and moves the ghost onto the remote layer. It then adds Health,
 * RemotePlayerShip, a radar blip and a nameplate. ApplyWorldState only feeds snapshots to ghosts
 * that already exist and refreshes their last-seen time, then prunes ghosts that have gone unseen
 * too long. The _ships, _lastSeen and _dead collections share the same player id keys and are
 * cleared together.
 */
using System.Collections.Generic;
using UnityEngine;
using BrasaVia.Data;
using BrasaVia.UI;
using BrasaVia.Weapons;

namespace BrasaVia.Network
{
    /// <summary>
    /// Verwaltet die Ghost-Ships fremder Spieler in der aktuellen Zone.
    /// Persistent (DontDestroyOnLoad), hält Ghosts playerId → RemotePlayerShip.
    /// </summary>
    public class RemotePlayerManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake by the first instance and reset in OnDestroy only when it still points at
        /// this object.
        /// </summary>
        public static RemotePlayerManager Instance { get; private set; }

        [Header("Ship-Auflösung")]
        [Tooltip("Dieselbe ShipDatabase wie im PlayerSpawner — löst die Schiffsklasse zum Prefab auf.")]
        [SerializeField] private ShipDatabase shipDatabase;
        /// <summary>
        /// ResolvePrefab returns this when there is no database, the class is empty or the lookup
        /// finds nothing; if it is also null, no ghost is spawned.
        /// </summary>
        [Tooltip("Fallback-Schiff, wenn die Klasse nicht in der ShipDatabase gefunden wird.")]
        [SerializeField] private GameObject remoteShipPrefab;

        [Tooltip("Layer für Ghost-Ships. MUSS außerhalb von WeaponSystem.projectileTargetMask liegen.")]
        [SerializeField] private string remoteLayerName = "RemotePlayer";

        /// <summary>
        /// Compared with Time.time: a ghost last seen at 10.0 s is kept at 18.0 s (difference
        /// equals the timeout) and removed on the first tick after 18.0 s.
        /// </summary>
        [Tooltip("Ghost wird entfernt, wenn er N Sekunden in keinem WorldState mehr auftaucht (Sicherheitsnetz).")]
        [SerializeField] private float staleTimeout = 8f;

        /// <summary>
        /// Holds the ghost for each id; a value can be a destroyed Unity object, so every lookup
        /// also checks it against null.
        /// </summary>
        private readonly Dictionary<uint, RemotePlayerShip> _ships = new Dictionary<uint, RemotePlayerShip>();
        private readonly Dictionary<uint, float> _lastSeen = new Dictionary<uint, float>();
        /// <summary>
        /// Ids whose ghost is hidden as dead; PruneStale skips them, so they stay registered.
        /// </summary>
        private readonly HashSet<uint> _dead = new HashSet<uint>();
        /// <summary>
        /// Stays negative when the named layer does not exist; SpawnRemotePlayer then leaves ghosts
        /// on the prefab's layers.
        /// </summary>
        private int _remoteLayer = -1;

        void Awake()
        {
            // A duplicate destroys itself and returns before DontDestroyOnLoad and the layer
            // lookup.
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            DontDestroyOnLoad(gameObject);

            _remoteLayer = LayerMask.NameToLayer(remoteLayerName);
            if (_remoteLayer < 0)
            {
                Debug.LogWarning(
                    $"[RemotePlayerManager] Layer '{remoteLayerName}' existiert nicht — bitte anlegen " +
                    "und aus projectileTargetMask ausschließen. Sonst können lokale Projektile " +
                    "fremde Spieler treffen (kein Server-Autoritäts-Schutz).");
            }
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Spawnt einen Ghost für einen fremden Spieler. Idempotent: bestehende playerId
        /// wird ignoriert.
        /// </summary>
        public void SpawnRemotePlayer(uint playerId, string shipClass, string username, uint myPlayerId)
        {
            // Id 0 and the local player's own id never get a ghost; ApplyWorldState uses the same
            // filter.
            if (playerId == 0 || playerId == myPlayerId) return;

            // An entry whose ghost has been destroyed does not count, so the spawn continues and
            // overwrites that dictionary entry.
            if (_ships.TryGetValue(playerId, out RemotePlayerShip existing) && existing != null)
                return;

            GameObject prefab = ResolvePrefab(shipClass);
            if (prefab == null)
            {
                Debug.LogWarning(
                    $"[RemotePlayerManager] Kein Prefab für Klasse '{shipClass}' und kein Fallback — " +
                    $"Spieler {playerId} ({username}) kann nicht dargestellt werden.");
                return;
            }

            GameObject ghost = Object.Instantiate(prefab);
            // The nameplate shows this name too, so an empty username is displayed as "Player "
            // followed by the id.
            ghost.name = string.IsNullOrEmpty(username) ? $"Player {playerId}" : username;
            // Tag aus dem Prefab entfernen (z.B. "Player"), sonst wird der Ghost als
            // eigenes Schiff gefunden.
            ghost.tag = "Untagged";

            // Runs before the components below are added, so Health, RemotePlayerShip and the blip
            // added here are not disabled.
            StripLocalComponents(ghost);

            if (_remoteLayer >= 0) SetLayerRecursive(ghost, _remoteLayer);

            // Health garantieren (HP-Anzeige zieht daran).
            if (ghost.GetComponent<Health>() == null && ghost.GetComponentInChildren<Health>() == null)
                ghost.AddComponent<Health>();

            // Setup caches the Health component, so the Health guarantee above has to come first.
            RemotePlayerShip ship = ghost.GetComponent<RemotePlayerShip>();
            if (ship == null) ship = ghost.AddComponent<RemotePlayerShip>();
            ship.Setup(playerId);

            // UI wie NPC-Ships
            RadarBlipMarker blip = ghost.GetComponent<RadarBlipMarker>();
            if (blip == null) blip = ghost.AddComponent<RadarBlipMarker>();
            blip.blipType = RadarBlipType.Friendly;

            // Namensschild über dem höchsten Punkt der Geometrie.
            float height = 3f;
            // Example: combined renderer bounds topping out at y = 4.2 with the ghost's origin at
            // y = 1.0 give a nameplate height of 4.7.
            Renderer[] renderers = ghost.GetComponentsInChildren<Renderer>();
            if (renderers.Length > 0)
            {
                Bounds b = renderers[0].bounds;
                for (int i = 1; i < renderers.Length; i++) b.Encapsulate(renderers[i].bounds);
                height = (b.max.y - ghost.transform.position.y) + 1.5f;
            }

            // Attach copies the ghost's layer, so the nameplate ends up on the remote layer as
            // well.
            PlayerNameplate.Attach(ghost, ghost.name, height);

            _ships[playerId] = ship;
            // The spawn time counts as last seen, so a new ghost gets the full stale timeout
            // before its first snapshot arrives.
            _lastSeen[playerId] = Time.time;

            Debug.Log($"[RemotePlayerManager] Ghost gespawnt: {username} (id={playerId}, Klasse='{shipClass}', Prefab='{prefab.name}').");
        }

        public void RemoveRemotePlayer(uint playerId)
        {
            if (_ships.TryGetValue(playerId, out RemotePlayerShip ship) && ship != null)
                Object.Destroy(ship.gameObject);

            _ships.Remove(playerId);
            _lastSeen.Remove(playerId);
            _dead.Remove(playerId);

            Debug.Log($"[RemotePlayerManager] Ghost entfernt: id={playerId}.");
        }

        /// <summary>
        /// Verteilt einen WorldState-Tick an die Ghosts. Refresht lastSeen für alle Ghosts
        /// die im Snapshot auftauchen (Stale-Cleanup-Sicherheitsnetz).
        /// </summary>
        public void ApplyWorldState(RemotePlayerSnapshot[] snaps, uint myPlayerId)
        {
            // One timestamp for the whole tick, used for every last-seen value and for the prune
            // below.
            float now = Time.time;

            foreach (var snap in snaps)
            {
                if (snap.PlayerId == myPlayerId || snap.PlayerId == 0) continue;
                // Snapshots for ids without a ghost are dropped; this method never spawns.
                if (!_ships.TryGetValue(snap.PlayerId, out RemotePlayerShip ship) || ship == null) continue;

                ship.SetSnapshot(
                    new Vector3(snap.X, snap.Y, snap.Z),
                    new Vector3(snap.RotX, snap.RotY, snap.RotZ),
                    snap.Hull,
                    snap.Energy);

                _lastSeen[snap.PlayerId] = now;
            }

            // Runs on every tick, so ghosts missing from the snapshot are pruned here even if no
            // snapshot matched.
            PruneStale(now);
        }

        /// <summary>
        /// Aktuelle interpolierte Weltposition eines Ghosts (null wenn keiner gespawnt ist).
        /// </summary>
        public Vector3? GetGhostPosition(uint playerId)
        {
            if (_ships.TryGetValue(playerId, out RemotePlayerShip ship) && ship != null)
                return ship.transform.position;

            return null;
        }

        /// <summary>
        /// Aktuelle Front-Mündungsposition eines Ghosts über dessen WeaponSystem, sonst seine
        /// Position. null wenn kein Ghost gespawnt ist.
        /// </summary>
        public Vector3? GetGhostMuzzlePosition(uint playerId)
        {
            if (!_ships.TryGetValue(playerId, out RemotePlayerShip ship) || ship == null) return null;

            // Checks the root first, then the children.
            WeaponSystem ws = ship.GetComponent<WeaponSystem>();
            if (ws == null) ws = ship.GetComponentInChildren<WeaponSystem>();
            return ws != null ? ws.GetFrontMuzzlePosition(ship.transform.position) : ship.transform.position;
        }

        /// <summary>
        /// Blendet einen Ghost aus (tot) bzw. wieder ein (Respawn). Hält den Ghost im Manager
        /// (anders als RemoveRemotePlayer), damit er nicht nach dem Stale-Timeout verschwindet.
        /// </summary>
        public void SetGhostDead(uint playerId, bool dead)
        {
            if (!_ships.TryGetValue(playerId, out RemotePlayerShip ship) || ship == null) return;

            // On revival the last-seen time is refreshed, so the ghost is not pruned before its
            // next snapshot arrives.
            if (dead) _dead.Add(playerId); else { _dead.Remove(playerId); _lastSeen[playerId] = Time.time; }
            // While inactive, RemotePlayerShip.Update stops, so the ghost does not interpolate.
            ship.gameObject.SetActive(!dead);

            Debug.Log($"[RemotePlayerManager] Ghost {(dead ? "versteckt (tot)" : "wieder sichtbar (Respawn)")}: id={playerId}.");
        }

        /// <summary>
        /// Empties all three collections so no stale id survives into the next zone.
        /// </summary>
        public void ClearAll()
        {
            foreach (var kvp in _ships)
                if (kvp.Value != null) Object.Destroy(kvp.Value.gameObject);
            _ships.Clear();
            _lastSeen.Clear();
            _dead.Clear();
        }

        // -----------------------------------------------------------------
        // Helpers
        // -----------------------------------------------------------------

        private GameObject ResolvePrefab(string shipClass)
        {
            // The database is only asked when it exists and a class was given.
            if (shipDatabase != null && !string.IsNullOrEmpty(shipClass))
            {
                GameObject p = shipDatabase.GetShipByClass(shipClass);
                if (p != null) return p;
            }
            return remoteShipPrefab;
        }

        /// <summary>
        /// Deaktiviert alle MonoBehaviours am Ghost außer Health und RemotePlayerShip und
        /// macht Rigidbodies kinematisch (Interpolation direkt vom Server-Snapshot, keine
        /// eigene Physik).
        /// </summary>
        private static void StripLocalComponents(GameObject go)
        {
            // includeInactive is true, so behaviours on inactive children are disabled too.
            MonoBehaviour[] mbs = go.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < mbs.Length; i++)
            {
                MonoBehaviour mb = mbs[i];
                if (mb == null) continue;
                // The type checks also let subclasses of Health and RemotePlayerShip stay enabled.
                if (mb is Health || mb is RemotePlayerShip) continue;
                mb.enabled = false;
            }

            Rigidbody[] rbs = go.GetComponentsInChildren<Rigidbody>(true);
            for (int i = 0; i < rbs.Length; i++)
            {
                // Kinematic bodies do not fight RemotePlayerShip moving the transform directly.
                rbs[i].isKinematic = true;
                rbs[i].interpolation = RigidbodyInterpolation.None;
            }
        }

        /// <summary>
        /// Walks only the direct children of each transform and recurses into each one.
        /// </summary>
        private static void SetLayerRecursive(GameObject go, int layer)
        {
            go.layer = layer;
            foreach (Transform child in go.transform)
                SetLayerRecursive(child.gameObject, layer);
        }

        private void PruneStale(float now)
        {
            // Removals are collected first because _lastSeen cannot change while it is being
            // enumerated; the list is only allocated when something is stale.
            List<uint> toRemove = null;

            foreach (var kvp in _lastSeen)
            {
                if (now - kvp.Value <= staleTimeout) continue;
                // Bewusst versteckte (tote) Ghosts werden nicht nach Timeout weggeräumt.
                if (_dead.Contains(kvp.Key)) continue;

                (toRemove ?? (toRemove = new List<uint>())).Add(kvp.Key);
            }

            if (toRemove == null) return;

            foreach (uint id in toRemove)
            {
                // Dead ids never reach this loop, so only _ships and _lastSeen need cleaning.
                if (_ships.TryGetValue(id, out RemotePlayerShip ship) && ship != null)
                    Object.Destroy(ship.gameObject);
                _ships.Remove(id);
                _lastSeen.Remove(id);
                Debug.Log($"[RemotePlayerManager] Ghost entfernt (stale): id={id}.");
            }
        }
    }
}
