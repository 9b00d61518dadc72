/*
 * Holds one selected target for the player ship and releases it when it is destroyed or
 * deactivated. It picks a new one on Tab or automatically, and estimates the target's velocity
 * from frame-to-frame movement so weapons can lead it. Candidates come from a scene scan for
 * EnemyAI and RemotePlayerShip, plus AsteroidContent on Tab only, filtered by range and sorted
 * nearest first. SetTarget changes the target, resets the velocity estimate and mirrors the choice
 * into TargetLockUI when one exists.
 */
using System.Collections.Generic;
using System.Linq;
using BrasaVia.Core;
using BrasaVia.Enemys;
using BrasaVia.Mining;
using BrasaVia.Network;
using BrasaVia.UI;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BrasaVia.Weapons
{
    /// <summary>
    /// Zielerfassung des Spielers: Tab schaltet zum nächsten fremden Schiff (Gegner, andere Spieler) oder Asteroiden,
    /// mit Auto-Zielen (settings_autoTarget) wird ohne Ziel das nächste in Reichweite erfasst.
    /// Das Ziel-Panel (TargetLockUI) folgt dem erfassten Ziel.
    /// </summary>
    public class TargetingSystem : MonoBehaviour
    {
        /// <summary>
        /// The last instance to wake becomes Instance. It is cleared on destroy only if it is still
        /// this one.
        /// </summary>
        public static TargetingSystem Instance { get; private set; }

        [Tooltip("Maximale Erfassungs-Reichweite")]
        [SerializeField] private float targetRange = 1000f;

        public Transform CurrentTarget { get; private set; }
        public bool HasTarget => CurrentTarget != null;

        private Vector3 _lastTargetPosition;
        private Vector3 _targetVelocity;

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            // Ziel zerstört oder deaktiviert → freigeben
            if (!ReferenceEquals(CurrentTarget, null) && (CurrentTarget == null || !CurrentTarget.gameObject.activeInHierarchy))
                SetTarget(null);

            Transform ship = PlayerShip;
            if (ship != null)
            {
                bool cycle = Keyboard.current != null && Keyboard.current.tabKey.wasPressedThisFrame;
                // Auto-targeting is on unless the stored setting differs from 1. It fills only an
                // empty slot and never adds asteroids.
                bool auto = CurrentTarget == null && PlayerPrefs.GetInt("settings_autoTarget", 1) == 1;
                if (cycle || auto)
                {
                    var candidates = Candidates(ship, cycle);
                    if (candidates.Count > 0)
                    {
                        // Tab steps to the entry after the current target in the distance-sorted
                        // list, wrapping around. If the current target is not in the list, IndexOf
                        // gives -1 and the nearest is taken. Example: three candidates with the
                        // current one at index 2 gives (2+1)%3 = 0.
                        int next = cycle ? (candidates.IndexOf(CurrentTarget) + 1) % candidates.Count : 0;
                        // Skipping an unchanged target keeps its velocity estimate from being
                        // reset.
                        if (candidates[next] != CurrentTarget) SetTarget(candidates[next]);
                    }
                }
            }

            if (CurrentTarget != null && Time.deltaTime > 0f)
            {
                // Velocity is this frame's displacement divided by the frame time. On the first
                // frame after SetTarget it is usually zero, because the last position was just
                // taken.
                _targetVelocity = (CurrentTarget.position - _lastTargetPosition) / Time.deltaTime;
                _lastTargetPosition = CurrentTarget.position;
            }
        }

        /// <summary>Fremde Schiffe in Reichweite (mit Tab auch Asteroiden), das nächste zuerst.</summary>
        private List<Transform> Candidates(Transform ship, bool withAsteroids)
        {
            IEnumerable<Transform> ships = FindObjectsByType<EnemyAI>(FindObjectsSortMode.None).Select(e => e.transform)
                .Concat(FindObjectsByType<RemotePlayerShip>(FindObjectsSortMode.None).Select(r => r.transform));
            if (withAsteroids) ships = ships.Concat(FindObjectsByType<AsteroidContent>(FindObjectsSortMode.None).Select(a => a.transform));
            // FindObjectsSortMode.None gives no fixed order, so candidates at equal distance may
            // come out in any order.
            return ships.Where(t => Vector3.Distance(ship.position, t.position) <= targetRange)
                        .OrderBy(t => Vector3.Distance(ship.position, t.position))
                        .ToList();
        }

        private static Transform PlayerShip
        {
            get
            {
                GameObject ship = PlayerSpawner.CurrentPlayerShip;
                // Falls back to the object tagged Player when the spawner has no ship. With
                // neither, the queries below return their empty answers.
                if (ship == null) ship = GameObject.FindWithTag("Player");
                return ship != null ? ship.transform : null;
            }
        }

        public void SetTarget(Transform target)
        {
            CurrentTarget = target;
            _targetVelocity = Vector3.zero;
            if (target != null) _lastTargetPosition = target.position;

            var ui = TargetLockUI.Instance;
            if (ui == null) return;
            if (target != null) ui.SetTarget(target.gameObject);
            else ui.ClearTarget();
        }

        /// <summary>Ziel kann Schaden nehmen: Health, Gegner-KI, anderer Spieler oder Server-Entity.</summary>
        public bool IsCombatTarget()
        {
            if (CurrentTarget == null) return false;
            // Health is searched on and below the target, the other components on and above it.
            return CurrentTarget.GetComponentInChildren<Health>() != null
                || CurrentTarget.GetComponentInParent<EnemyAI>() != null
                || CurrentTarget.GetComponentInParent<RemotePlayerShip>() != null
                || CurrentTarget.GetComponentInParent<WorldEntityGhost>() != null;
        }

        public float GetTargetDistance()
        {
            Transform ship = PlayerShip;
            if (CurrentTarget == null || ship == null) return float.MaxValue;
            return Vector3.Distance(ship.position, CurrentTarget.position);
        }

        public bool IsTargetInAngle(float maxAngle)
        {
            Transform ship = PlayerShip;
            if (CurrentTarget == null || ship == null) return false;
            return Vector3.Angle(ship.forward, CurrentTarget.position - ship.position) <= maxAngle;
        }

        /// <summary>Vorhaltepunkt: wo das Ziel ist, wenn ein Projektil mit dieser Geschwindigkeit ankommt.</summary>
        public Vector3 GetPredictedTargetPosition(Vector3 shooterPosition, float projectileSpeed)
        {
            if (CurrentTarget == null) return shooterPosition;
            Vector3 position = CurrentTarget.position;
            if (projectileSpeed <= 0f) return position;
            // The lead assumes straight flight at the last measured velocity and uses the flight
            // time to the current position rather than solving for an intercept. Example: 500
            // units at speed 250 adds two seconds of target velocity.
            float time = Vector3.Distance(shooterPosition, position) / projectileSpeed;
            return position + _targetVelocity * time;
        }
    }
}
