/*
 * Keeps the player's Health component and the GameSession singleton in step: on start, Health is
 * built from the session's stored max and current HP, and afterwards its events write changes back
 * to the session. Initialization retries every half second until GameSession.Instance exists and
 * completes only once, setting fallback values when the session's max HP or current energy is
 * zero. OnHealthChanged copies Health's current value into the session. OnDeath zeroes the session
 * HP and starts a three-second coroutine. That coroutine refills HP and energy, re-initializes
 * Health and moves the ship to a tagged spawn point while mouse input is blocked.
 */
using BrasaVia.Core;
using BrasaVia.Weapons;
using UnityEngine;

namespace BrasaVia.Ship
{
    /// <summary>
    /// Bridge-Script zwischen dem Health-System (Weapons/Combat) und GameSession.
    /// Wird auf den Player-Prefab gelegt.
    /// Synchronisiert HP + Energy zwischen Szenen.
    /// </summary>
    [RequireComponent(typeof(Health))]
    public class PlayerHealthBridge : MonoBehaviour
    {
        /// <summary>
        /// Health component on the same GameObject, guaranteed by RequireComponent and fetched in
        /// Awake so it exists before Start runs InitializeHealth.
        /// </summary>
        private Health _health;
        /// <summary>
        /// Set once the session values have been copied into Health and the handlers attached; it
        /// stops the delayed retries from initializing or subscribing twice.
        /// </summary>
        private bool _initialized = false;

        // ===========================================================
        private void Awake()
        {
            _health = GetComponent<Health>();
        }

        private void Start()
        {
            InitializeHealth();
        }

        // ===========================================================
        /// <summary>
        /// Initialisiert Health aus GameSession oder setzt Defaults
        /// </summary>
        private void InitializeHealth()
        {
            // Also exits on any call after a successful one, so OnHealthChanged and OnDeath are
            // never subscribed twice; when Health is missing there is no retry.
            if (_initialized || _health == null)
                return;

            GameSession session = GameSession.Instance;

            if (session == null)
            {
                Debug.LogWarning("[PlayerHealthBridge] GameSession nicht verfügbar – verzögere Initialisierung.");
                // Retries by name after half a second, and keeps retrying at that interval until
                // GameSession.Instance is available.
                Invoke(nameof(InitializeHealth), 0.5f);
                return;
            }

            // Falls MaxHP noch 0 ist (LoadGameSession lief nach Spawn?) → Default setzen
            if (session.MaxHP <= 0)
            {
                session.SetHP(600f, 600f);
                Debug.LogWarning("[PlayerHealthBridge] MaxHP war 0 – setze Fallback auf 600 HP.");
            }

            // Falls Energy noch 0 ist → auf MaxEnergy initialisieren
            if (session.MaxEnergy > 0 && session.CurrentEnergy <= 0)
            {
                // Energy is refilled only when a positive maximum exists; with MaxEnergy 0 the
                // session energy is left as it is.
                session.SetEnergy(session.MaxEnergy, session.MaxEnergy);
                Debug.LogWarning($"[PlayerHealthBridge] CurrentEnergy war 0 – initialisiere auf MaxEnergy ({session.MaxEnergy:F0}).");
            }

            // Alten aktuellen HP-Wert merken BEVOR Initialize überschreibt
            float savedCurrentHP = session.CurrentHP;

            // Health mit MaxHP initialisieren (setzt CurrentHP = MaxHP)
            _health.Initialize(session.MaxHP);

            // Falls GameSession gespeicherten Schaden hatte: Schaden anwenden
            if (savedCurrentHP > 0 && savedCurrentHP < session.MaxHP)
            {
                // Rebuilds the stored HP as damage on top of a freshly initialized Health: MaxHP
                // 600 and a saved 450 give TakeDamage(150). Saved values of 0, or of at least
                // MaxHP, restore no damage.
                float damageToApply = session.MaxHP - savedCurrentHP;
                _health.TakeDamage(damageToApply);
                Debug.Log($"[PlayerHealthBridge] Gespeicherten Schaden wiederhergestellt: {damageToApply:F0} Schaden");
            }

            // Events abonnieren
            _health.OnHealthChanged += OnHealthChanged;
            // Handlers attach only after Initialize and TakeDamage have run, so those changes are
            // not pushed through OnHealthChanged; the SetHP call below copies the resulting health
            // into the session explicitly.
            _health.OnDeath += OnPlayerDeath;

            // GameSession mit aktuellem Health-Wert synchronisieren
            session.SetHP(_health.CurrentHealth, session.MaxHP);

            _initialized = true;

            Debug.Log($"[PlayerHealthBridge] Initialisiert: {session.CurrentHP:F0}/{session.MaxHP:F0} HP");
        }

        // ===========================================================
        private void OnDestroy()
        {
            // Removing handlers that were never added has no effect, so this also covers a bridge
            // whose initialization never finished.
            if (_health != null)
            {
                _health.OnHealthChanged -= OnHealthChanged;
                _health.OnDeath -= OnPlayerDeath;
            }
        }

        // ===========================================================
        /// <summary>
        /// Synchronisiert Health-Änderungen zurück zu GameSession
        /// </summary>
        private void OnHealthChanged(float healthPercent)
        {
            GameSession session = GameSession.Instance;
            if (session == null || _health == null)
                return;

            // The session HP is taken from Health.CurrentHealth, not computed from healthPercent,
            // which only appears in the log.
            session.SetHP(_health.CurrentHealth, session.MaxHP);

            Debug.Log($"[PlayerHealthBridge] HP-Update: {session.CurrentHP:F0}/{session.MaxHP:F0} ({healthPercent:P0})");
        }

        // ===========================================================
        /// <summary>
        /// Handler für Player-Tod
        /// </summary>
        private void OnPlayerDeath()
        {
            Debug.Log("[PlayerHealthBridge] ☠️ SPIELER TOD!");

            GameSession session = GameSession.Instance;
            if (session != null)
            {
                // Pins the session HP to 0 while the respawn coroutine waits.
                session.SetHP(0f, session.MaxHP);
            }

            // Einfacher Test-Respawn (3 Sekunden)
            StartCoroutine(SimpleTestRespawn());
        }

        // ===========================================================
        /// <summary>
        /// Einfacher Test-Respawn nach 3 Sekunden
        /// </summary>
        private System.Collections.IEnumerator SimpleTestRespawn()
        {
            // Input blockieren
            MouseSteering mouseSteering = GetComponent<MouseSteering>();
            // Input is blocked only if a MouseSteering component sits on the same GameObject; the
            // same reference unblocks it at the end.
            if (mouseSteering != null)
                mouseSteering.IsInputBlocked = true;

            Debug.Log("═══════════════════════════════════════");
            Debug.Log("         ☠ SHIP DESTROYED ☠           ");
            Debug.Log("    Respawning in Home Sector...      ");
            Debug.Log("═══════════════════════════════════════");

            yield return new WaitForSeconds(3f);

            // Health und Energy auf MAX setzen
            GameSession session = GameSession.Instance;
            if (session != null)
            {
                // Session HP and energy are refilled first, then Health is re-initialized to the
                // same maximum so both sides agree after the respawn.
                session.SetHP(session.MaxHP, session.MaxHP);
                session.SetEnergy(session.MaxEnergy, session.MaxEnergy);

                // Health-System auch resetten
                if (_health != null)
                    _health.Initialize(session.MaxHP);

                Debug.Log($"[PlayerHealthBridge] ✓ Respawn: {session.MaxHP:F0}/{session.MaxHP:F0} HP | {session.MaxEnergy:F0}/{session.MaxEnergy:F0} Energy");
            }

            // Position zurücksetzen
            BrasaVia.Core.PlayerSpawner spawner = FindFirstObjectByType<BrasaVia.Core.PlayerSpawner>();
            // The position is reset only when a PlayerSpawner exists in the scene and an object
            // tagged PlayerSpawn is found; otherwise the ship respawns where it died.
            if (spawner != null)
            {
                GameObject spawnPoint = GameObject.FindWithTag("PlayerSpawn");
                if (spawnPoint != null)
                {
                    transform.position = spawnPoint.transform.position;
                    transform.rotation = spawnPoint.transform.rotation;
                    Debug.Log($"[PlayerHealthBridge] Position zurückgesetzt: {spawnPoint.transform.position}");
                }
            }

            // Input wieder freigeben
            if (mouseSteering != null)
                mouseSteering.IsInputBlocked = false;

            Debug.Log("[PlayerHealthBridge] Respawn abgeschlossen.");
        }

        // ===========================================================
        /// <summary>
        /// Öffentliche Methode zum Heilen (für Repair-Items etc.)
        /// </summary>
        public void Heal(float amount)
        {
            // Session HP is not written here; it follows only through the OnHealthChanged handler,
            // if Health raises that event when healing.
            if (_health == null)
                return;

            _health.Heal(amount);
        }
    }
}
