/*
 * Drives mission objective progress from live play by polling every frame while the game state is
 * Playing and walking each incomplete objective of each active mission from MissionManager.
 * Objectives of type "input_key" report progress 1 for every frame their key or mouse button is
 * held. Objectives of type "navigate_to" report their full target_count once the player is within
 * radius_trigger of a waypoint resolved from spawn_ref_id. The player transform is found by the
 * "Player" tag in Start and again lazily in Update, and a missing MissionManager at Start disables
 * the component.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;

namespace BrasaVia.Core
{
    /// <summary>
    /// Tracks mission objectives by monitoring actual game behavior.
    /// Only advances on real player actions (key press, target node reached).
    /// </summary>
    public class MissionObjectiveTracker : MonoBehaviour
    {
        [Header("References")]
        [Tooltip("Spieler-Transform (automatisch gefunden wenn leer)")]
        public Transform playerTransform;

        private void Start()
        {
            // Only searches when nothing was assigned in the Inspector; a player spawned later is
            // picked up by the lazy lookup in Update.
            if (playerTransform == null)
            {
                GameObject playerObj = GameObject.FindGameObjectWithTag("Player");
                if (playerObj != null)
                {
                    playerTransform = playerObj.transform;
                }
            }

            // Sicherheits-Check: MissionManager muss existieren
            if (MissionManager.Instance == null)
            {
                Debug.LogWarning("[MissionObjectiveTracker] MissionManager nicht gefunden! Tracker deaktiviert.");
                // A disabled MonoBehaviour gets no Update calls, so tracking stays off until
                // something re-enables it.
                enabled = false;
            }
        }

        /// <summary>
        /// Remembers spawn ids already warned about so a missing waypoint logs once instead of
        /// every frame; entries are never removed.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<int> _warnedWaypointIds = new System.Collections.Generic.HashSet<int>();

        private void Update()
        {
            if (MissionManager.Instance == null) return;
            // With no GameStateManager the null-conditional yields null, which is not equal to
            // Playing, so tracking also pauses in that case.
            if (GameStateManager.Instance?.CurrentState != GameStateManager.GameState.Playing) return;

            // Spieler-Ref lazy nachziehen wenn Start() zu früh lief
            if (playerTransform == null)
            {
                GameObject playerObj = GameObject.FindGameObjectWithTag("Player");
                // Without a player this frame, no objective is checked at all, including input_key
                // ones that do not need a position.
                if (playerObj != null) playerTransform = playerObj.transform;
                else return;
            }

            var activeMissions = MissionManager.Instance.GetActiveMissions();
            foreach (var mission in activeMissions)
            {
                foreach (var obj in mission.objectives)
                {
                    if (obj.completed) continue;

                    // Objective types other than these two are skipped silently and never advance
                    // here.
                    switch (obj.objective_type)
                    {
                        case "input_key":
                            CheckInputKey(mission.id, obj);
                            break;
                        case "navigate_to":
                            CheckNavigation(mission.id, obj);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Prüft ob der Spieler eine bestimmte Taste/Aktion ausführt.
        /// </summary>
        private void CheckInputKey(int missionId, MissionManager.ObjectiveData obj)
        {
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            var mouse = UnityEngine.InputSystem.Mouse.current;
            // Returns only when both devices are absent; each case below still checks its own
            // device for null.
            if (keyboard == null && mouse == null) return;

            bool shouldAdvance = false;

            switch (obj.target_type)
            {
                // === Tastatur-Bewegung ===
                case "w":
                    // isPressed reflects the held state, not a fresh press, so holding W for 60
                    // frames calls UpdateProgress 60 times with 1.
                    shouldAdvance = keyboard != null && keyboard.wKey.isPressed;
                    break;
                case "a":
                    shouldAdvance = keyboard != null && keyboard.aKey.isPressed;
                    break;
                case "s":
                    shouldAdvance = keyboard != null && keyboard.sKey.isPressed;
                    break;
                case "d":
                    shouldAdvance = keyboard != null && keyboard.dKey.isPressed;
                    break;
                case "a_or_d":
                    shouldAdvance = keyboard != null && (keyboard.aKey.isPressed || keyboard.dKey.isPressed);
                    break;

                case "space":
                    shouldAdvance = keyboard != null && keyboard.spaceKey.isPressed;
                    break;

                // === Maus ===
                case "mouse0":
                    shouldAdvance = mouse != null && mouse.leftButton.isPressed;
                    break;
                case "mouse1":
                    shouldAdvance = mouse != null && mouse.rightButton.isPressed;
                    break;
                case "mouse2":
                    shouldAdvance = mouse != null && mouse.middleButton.isPressed;
                    break;

                // === Maus gedrückt + bewegt (Freies Zielen) ===
                case "mouse1_hold":
                    // Requires both the held right button and a pointer delta above 2 in the same
                    // frame; holding without moving does not count.
                    shouldAdvance = mouse != null && mouse.rightButton.isPressed && mouse.delta.ReadValue().magnitude > 2f;
                    break;

                // === Waffe wählen (Ziffer) ===
                case "weapon_slot":
                    // Any one of the digit keys 1 to 6 counts as choosing a weapon slot.
                    shouldAdvance = keyboard != null && (
                        keyboard.digit1Key.isPressed || keyboard.digit2Key.isPressed ||
                        keyboard.digit3Key.isPressed || keyboard.digit4Key.isPressed ||
                        keyboard.digit5Key.isPressed || keyboard.digit6Key.isPressed
                    );
                    break;

                // === UI öffnen ===
                case "tab":
                    shouldAdvance = keyboard != null && keyboard.tabKey.isPressed;
                    break;
                case "m":
                    shouldAdvance = keyboard != null && keyboard.mKey.isPressed;
                    break;
                case "i":
                    shouldAdvance = keyboard != null && keyboard.iKey.isPressed;
                    break;
            }

            if (shouldAdvance)
            {
                MissionManager.Instance.UpdateProgress(missionId, obj.id, 1);
            }
        }

        /// <summary>
        /// Prüft ob der Spieler nah genug an einem Wegpunkt ist.
        /// Findet Waypoint per spawn_ref_id statt Hardcodes.
        /// </summary>
        private void CheckNavigation(int missionId, MissionManager.ObjectiveData obj)
        {
            if (playerTransform == null) return;

            // Primär: spawn_ref_id muss vom Server kommen (niemals hardcoden)
            if (obj.spawn_ref_id <= 0) return;

            // Runs the full name and tag search every frame for each pending navigate_to
            // objective.
            Transform waypoint = FindWaypointBySpawnId(obj.spawn_ref_id);
            if (waypoint == null) return;

            float distance = Vector3.Distance(playerTransform.position, waypoint.position);
            // The comparison is inclusive: player at (0,0,0), waypoint at (3,0,4) gives distance
            // 5, which triggers with radius_trigger 5.
            if (distance <= obj.radius_trigger)
            {
                // Reports target_count in a single call rather than 1, so one arrival can satisfy
                // the whole objective.
                MissionManager.Instance.UpdateProgress(missionId, obj.id, obj.target_count);
            }
        }

        /// <summary>
        /// Sucht einen Waypoint anhand seiner SpawnNode-ID.
        /// Sucht in Prioritätsreihenfolge nach Namenskonventionen.
        /// </summary>
        private Transform FindWaypointBySpawnId(int spawnId)
        {
            // Suche nach Waypoint mit passendem Namen (convention-based)
            GameObject wp = GameObject.Find($"Waypoint_{spawnId}");
            // The naming patterns are tried in this order and the first match wins.
            if (wp != null) return wp.transform;

            wp = GameObject.Find($"waypoint_{spawnId}");
            if (wp != null) return wp.transform;

            wp = GameObject.Find($"Spawn_{spawnId}");
            if (wp != null) return wp.transform;

            // Fallback: Findet alle Objekte mit "Waypoint"-Tag und prüft Namensinhalt
            try
            {
                // FindGameObjectsWithTag throws UnityException when the tag is not defined, which
                // the catch below swallows.
                foreach (var tagged in GameObject.FindGameObjectsWithTag("Waypoint"))
                {
                    // The lookarounds stop the id from matching inside a longer number: id 12
                    // matches "Nav12a" but not "Waypoint_123" or "112".
                    if (System.Text.RegularExpressions.Regex.IsMatch(tagged.name, $@"(?<!\d){spawnId}(?!\d)"))
                        return tagged.transform;
                }
            }
            catch (UnityException) { /* Tag existiert nicht – ignoriere */ }

            // HashSet.Add returns false for an id already present, so only the first failure for
            // each id is logged.
            if (_warnedWaypointIds.Add(spawnId))
                Debug.LogWarning($"[MissionObjectiveTracker] Waypoint für spawn_ref_id={spawnId} nicht gefunden!");
            return null;
        }
    }
}
