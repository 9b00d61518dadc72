// StatTracker.cs — SC: sammelt Spielstatistiken lokal und speichert die Position
// periodisch sowie beim Beenden via REST-API.
using System.Collections;
using System.Threading.Tasks;
using UnityEngine;
using BrasaVia.Core;

namespace BrasaVia.Managers
{
    /// <summary>
    /// Singleton that survives scene loads. Kills, deaths and playtime are kept in memory only;
    /// SaveAsync sends none of them.
    /// </summary>
    public class StatTracker : MonoBehaviour
    {
        public static StatTracker Instance { get; private set; }

        // ---- State ----
        public int   KillsTotal    { get; private set; }
        public int   KillsPvP      { get; private set; }
        public int   DeathsTotal   { get; private set; }
        public float PlaytimeSeconds { get; private set; }

        [Header("Auto-Save")]
        [Tooltip("Intervall in Sekunden zwischen automatischen Positions-Saves")]
        [SerializeField] private float autoSaveInterval = 30f;
        private bool _autoSaveRunning;

        // ---- Lifecycle ----

        void Awake()
        {
            // A later instance destroys its whole GameObject and keeps the first one.
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }

        void Start()
        {
            StartAutoSave();
        }

        void Update()
        {
            // Unscaled time, so playtime keeps counting while timeScale is 0.
            PlaytimeSeconds += Time.unscaledDeltaTime;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        void OnApplicationQuit()
        {
            // Letzter Save beim Beenden des Clients — nur im Spiel-State
            if (CanSave())
            {
                UpdatePositionInSession();
                // Fire-and-forget. The process may end before the request completes, so this last
                // save is not guaranteed to arrive.
                _ = ServerManager.SaveAsync();
                Debug.Log("[StatTracker] Client schließt → Position gespeichert.");
            }
        }

        // ---- Auto-Save ----

        public void StartAutoSave()
        {
            // StartCoroutine runs the loop up to its first yield at once, so the flag is already
            // set when this returns. It is never cleared.
            if (_autoSaveRunning) return;
            StartCoroutine(AutoSaveLoop());
        }

        private IEnumerator AutoSaveLoop()
        {
            _autoSaveRunning = true;
            while (true)
            {
                // A realtime wait, so timeScale does not affect it. The wait comes first, so there
                // is no save right at startup.
                yield return new WaitForSecondsRealtime(autoSaveInterval);
                // Outside the game state this interval is skipped, and the next check comes one
                // full interval later.
                if (!CanSave()) continue;

                UpdatePositionInSession();
                var task = ServerManager.SaveAsync();
                // Waits for the save before the next interval starts, so saves from this loop
                // never overlap.
                yield return new WaitUntil(() => task.IsCompleted);
                if (task.Result) Debug.Log("[StatTracker] Auto-Save OK.");
                else             Debug.LogWarning("[StatTracker] Auto-Save fehlgeschlagen.");
            }
        }

        /// <summary>
        /// Speichert die Position sofort.
        /// Überspringt Save wenn nicht im Spiel-State.
        /// </summary>
        public async Task SavePositionNow()
        {
            if (!CanSave())
            {
                Debug.Log("[StatTracker] Save übersprungen — nicht im Spiel-State (State-Machine).");
                return;
            }

            UpdatePositionInSession();
            bool ok = await Managers.ServerManager.SaveAsync();
            if (ok) Debug.Log("[StatTracker] Position gespeichert.");
            else    Debug.LogWarning("[StatTracker] Save fehlgeschlagen (kein Token oder Server nicht erreichbar).");
        }

        // ---- Stat hooks ----

        /// <summary>Wird aufgerufen wenn ein Gegner zerstört wird.</summary>
        public void OnKill(bool isPvP = false)
        {
            KillsTotal++;
            if (isPvP) KillsPvP++;
            Debug.Log($"[StatTracker] Kill registriert (PvP={isPvP}) | Total={KillsTotal}");
        }

        /// <summary>Wird aufgerufen wenn der Spieler stirbt.</summary>
        public void OnDeath()
        {
            DeathsTotal++;
            // Captures the position at the moment of death but does not send it to the server.
            UpdatePositionInSession();
            Debug.Log($"[StatTracker] Tod registriert | Deaths={DeathsTotal}");
        }

        /// <summary>Credits wurden von einer Aktion verändert (Trade, Mission, Loot).</summary>
        public void OnCreditsChanged(long delta)
        {
            // Without a GameSession the change is dropped.
            if (GameSession.Instance != null)
                GameSession.Instance.AddCredits(delta);
        }

        // ---- Helpers ----

        /// <summary>
        /// Prüft ob ein Server-Save erlaubt ist.
        ///
        /// Gespeichert wird nur mit Sitzungs-Token und nur im Spiel-State
        /// (Zustände von InFlight bis Docked).
        /// </summary>
        private static bool CanSave()
        {
            var gs = GameSession.Instance;
            // Same token check as SaveAsync, so a skipped save is decided here instead of failing
            // there.
            if (gs == null || string.IsNullOrEmpty(gs.Token)) return false;
            var state = GameStateManager.Instance?.CurrentState;
            // Relies on the declaration order of GameState: every state between InFlight and
            // Docked counts as in game, so reordering the enum changes when saves happen. Without
            // a GameStateManager the state is null, and both comparisons are false.
            return state >= GameStateManager.GameState.InFlight
                && state <= GameStateManager.GameState.Docked;
        }

        /// <summary>Liest Position + Rotation aus dem Spielobjekt und schreibt in GameSession.
        ///
        ///   - Sektorwechsel läuft oder gedockt → kein Update
        ///   - Kein PlayerShip gefunden → Position bleibt beim letzten Wert
        ///   - PlayerShip gefunden → Position und Rotation übernehmen
        /// </summary>
        private static void UpdatePositionInSession()
        {
            var session = GameSession.Instance;
            if (session == null) return;

            // Transitioning = Sektorwechsel laeuft → KEIN Update.
            if (GameStateManager.Instance?.CurrentState == GameStateManager.GameState.Transitioning)
            {
                Debug.Log("[StatTracker] Sektorwechsel läuft (Transitioning) → Position-Update übersprungen.");
                return;
            }

            // Gedockt → Position NICHT updaten (Spieler ist an der Station)
            if (session.IsDocked)
            {
                Debug.Log($"[StatTracker] Spieler gedockt an '{session.DockedStationName}' → " +
                          "Position-Update übersprungen (bleibt gedockt).");
                return;
            }

            var ship = Core.PlayerSpawner.CurrentPlayerShip;
            if (ship == null)
            {
                // KEIN Ship gefunden → Position NICHT überschreiben!
                // Position bleibt beim letzten Wert (vom Server geladen oder letztem gültigen)
                Debug.LogWarning("[StatTracker] Kein PlayerShip gefunden und nicht gedockt → " +
                                 "Position-Update übersprungen.");
                return;
            }

            // Ship vorhanden → aktuelle Position speichern
            session.LastPosition  = ship.transform.position;
            // Only the yaw is kept; pitch and roll are not saved.
            session.LastRotationY = ship.transform.eulerAngles.y;
        }
    }
}
