/*
 * Detects the player's ship inside a trigger volume around a station, decides whether it is lined
 * up with a funnel-shaped approach corridor behind a dock transform, and broadcasts enter, exit
 * and dock events through static events shared by every zone. OnTriggerEnter and OnTriggerExit
 * track the ship, and Update re-checks alignment each frame while the ship is inside. RequestDock,
 * meant for the dock button, checks speed, writes docking state into the game session, notifies
 * the network client, switches the game state and then loads the hangar scene. At start the
 * corridor is laid out as paired light rows, and a coroutine chases one lit row along them.
 */
using UnityEngine;
using System;

namespace BrasaVia.Environment
{
    public class DockingZone : MonoBehaviour
    {
        /// <summary>
        /// Static, so a listener subscribes once and hears every zone in the scene; the zone passes
        /// itself so the listener can later call that zone's RequestDock.
        /// </summary>
        public static event Action<DockingZone> OnPlayerEnterRange;
        /// <summary>
        /// Carries no zone argument, so a listener cannot tell which zone the ship left.
        /// </summary>
        public static event Action              OnPlayerExitRange;
        public static event Action<DockingZone> OnDockConfirmed;

        [Header("Andock-Einstellungen")]
        [Tooltip("Eindeutiger Key dieser Station (aus DB / Admin-Panel)")]
        public string stationKey = "station_01";
        [Tooltip("Anzeigename der Station im Dock-Button")]
        public string stationName = "Station";
        [Tooltip("Trigger-Radius fuer Dock-Button Anzeige")]
        [SerializeField] private float dockRange = 300f;
        [Tooltip("Transform des Hangar-Eingangs - blauer Pfeil zeigt zur Station")]
        public Transform dockPoint;
        [Tooltip("Spawn-Punkt für Undock (außerhalb der Zone) - wenn null wird dockPoint benutzt")]
        public Transform undockSpawnPoint;
        [Tooltip("Nur Button zeigen wenn in der Docking-Schneise (Richtungs-Check)")]
        [SerializeField] private bool requireAlignmentForButton = true;
        [Tooltip("Max-Geschwindigkeit zum Andocken (0 = immer moeglich)")]
        [SerializeField] private float maxDockSpeed = 0f;

        [Tooltip("Trichter-Effekt: Erlaubter Winkel bei maximaler Entfernung (breit)")]
        [SerializeField] private float maxAngleAtMaxRange = 150f;
        [Tooltip("Trichter-Effekt: Erlaubter Winkel bei minimaler Entfernung (eng)")]
        [SerializeField] private float minAngleAtMinRange = 30f;
        [Tooltip("Mindest-Distanz für engen Winkel (in Metern)")]
        [SerializeField] private float minApproachDistance = 50f;

        [Header("Andockschneise")]
        [Tooltip("GameObject mit LineRenderer-Komponente fuer die Fuehrungslinien")]
        [SerializeField] private LineRenderer approachLine;
        [Tooltip("Laenge der Andockschneise in Metern")]
        [SerializeField] private float approachLength = 200f;
        [Tooltip("Abstand zwischen den Leuchtpunkten in Metern")]
        [SerializeField] private float dotSpacing = 30f;
        [Tooltip("Halber Abstand an der Station (eng)")]
        [SerializeField] private float innerSideOffset = 6f;
        [Tooltip("Halber Abstand am Ende der Schneise (weit - Trichter)")]
        [SerializeField] private float outerSideOffset = 40f;
        [Tooltip("Leuchtpunkt-Prefab (Sphere mit Emission-Material + optional Point Light)")]
        [SerializeField] private GameObject dockLightPrefab;
        [Tooltip("Führungslinien zwischen den Lichtern anzeigen")]
        [SerializeField] private bool showRailLines = false;

        [Header("Sequencer")]
        [Tooltip("Sekunden zwischen jedem Schritt (kleiner = schneller)")]
        [SerializeField] private float sequenceInterval = 0.12f;

        /// <summary>
        /// True only while the ship is inside the trigger and, when alignment is required, inside
        /// the funnel; RequestDock does nothing unless it is set.
        /// </summary>
        private bool _playerInRange = false;
        /// <summary>
        /// Kept for as long as a Player-tagged collider is inside the trigger, aligned or not;
        /// Update only re-checks alignment while it is non-null.
        /// </summary>
        private GameObject _playerShip;
        private Collider _trigger;
        /// <summary>
        /// One entry per corridor step, each a left/right pair; index 0 sits at the dock point and
        /// the last index is farthest out.
        /// </summary>
        private System.Collections.Generic.List<DockLight[]> _lightRows = new System.Collections.Generic.List<DockLight[]>();

        private void Awake()
        {
            // An existing collider of any type is kept; a sphere is only added when none exists,
            // so a box placed in the editor must be sized by hand.
            _trigger = GetComponent<Collider>();
            if (_trigger == null)
            {
                var sc = gameObject.AddComponent<SphereCollider>();
                sc.radius  = dockRange;
                _trigger   = sc;
                Debug.LogWarning($"[DockingZone] Kein Collider gefunden – SphereCollider mit Radius {dockRange}m automatisch erstellt.");
            }
            // Forced to trigger so the ship passes through and OnTriggerEnter/Exit fire instead of
            // collision callbacks.
            _trigger.isTrigger = true;
            if (_trigger is SphereCollider)
            {
                ApplyTriggerRadius();
            }
            else
            {
                Debug.Log($"[DockingZone] '{stationName}' nutzt {_trigger.GetType().Name} – Größe bitte im Inspector setzen.");
            }
            Debug.Log($"[DockingZone] '{stationName}' bereit - Collider: {_trigger.GetType().Name}, Alignment Check: {requireAlignmentForButton}");
        }

        private void ApplyTriggerRadius()
        {
            var sc = _trigger as SphereCollider;
            if (sc == null)
            {
                return;
            }

            // Collider radius is local, so it is divided by the world scale read from
            // lossyScale.x; the 0.0001 floor avoids dividing by zero. Example: dockRange 300 on an
            // object scaled 2 gives a local radius of 150.
            float worldScale = Mathf.Max(transform.lossyScale.x, 0.0001f);
            sc.radius = dockRange / worldScale; // radius ist lokal – Weltradius = radius * scale
        }

        private void OnValidate()
        {
            // Runs in the editor whenever Inspector values change, so an existing sphere follows
            // dockRange without entering play mode; it never adds a collider.
            var sc = GetComponent<SphereCollider>();
            if (sc == null)
            {
                return;
            }

            sc.isTrigger = true;
            float worldScale = Mathf.Max(transform.lossyScale.x, 0.0001f);
            sc.radius = dockRange / worldScale;
        }

        /// <summary>
        /// The corridor is drawn on the first frame only when a LineRenderer is assigned, since its
        /// transform parents every light and rail.
        /// </summary>
        private System.Collections.IEnumerator Start()
        {
            if (approachLine != null)
            {
                DrawApproachCorridor();
            }
            
            // Warte zwei Frames damit alle Scripts (DockButtonUI etc.) aktiv sind
            yield return null;
            yield return null;

            // Validiere Setup - prüfe ob alles konfiguriert ist
            ValidateSetup();
        }
        
        /// <summary>
        /// Diagnostic only: logs setup problems and changes nothing. It stops early without a
        /// collider or without a Player-tagged object, because the later checks read from those.
        /// </summary>
        private void ValidateSetup()
        {
            // Prüfe Collider
            if (_trigger == null)
            {
                Debug.LogError($"[DockingZone] ❌ Kein Collider auf '{gameObject.name}'! SphereCollider oder BoxCollider hinzufügen.", this);
                return;
            }
            
            if (!_trigger.isTrigger)
            {
                Debug.LogError($"[DockingZone] ❌ {_trigger.GetType().Name} ist KEIN Trigger! Aktiviere 'Is Trigger'.", this);
            }
            
            // BoxCollider-Warnung: Alignment-Check deaktivieren
            if (_trigger is BoxCollider && requireAlignmentForButton)
            {
                Debug.LogWarning($"[DockingZone] ⚠️ BoxCollider aktiv + requireAlignmentForButton=true: Winkel-Check ist redundant, → im Inspector deaktivieren.", this);
            }
            
            // Prüfe Event-Listener
            if (OnPlayerEnterRange == null)
            {
                Debug.LogWarning($"[DockingZone] ⚠️ Kein Listener für OnPlayerEnterRange!\n→ Ist ein GameObject mit 'DockButtonUI'-Script in der Szene aktiv?\n→ Beim Testen alpha-prime direkt: HUD-Canvas mit DockButtonUI fehlt. Start über Game.unity.", this);
            }
            
            // Prüfe Player-Setup
            GameObject player = GameObject.FindGameObjectWithTag("Player");
            if (player == null)
            {
                Debug.LogError($"[DockingZone] ❌ Kein GameObject mit Tag 'Player' gefunden! Setze den Tag auf dem Spielerschiff.", this);
                return;
            }
            
            Debug.Log($"[DockingZone] ✓ Spieler gefunden: {player.name}");
            
            // Prüfe Player Rigidbody
            var playerRb = player.GetComponent<Rigidbody>();
            if (playerRb == null)
            {
                Debug.LogError($"[DockingZone] ❌ Spieler '{player.name}' hat KEINEN Rigidbody! OnTriggerEnter funktioniert nur mit Rigidbody.", player);
            }
            else
            {
                Debug.Log($"[DockingZone] ✓ Spieler Rigidbody: {(playerRb.isKinematic ? "Kinematic" : "Dynamic")}");
            }
            
            // Prüfe Player Collider
            var playerCollider = player.GetComponents<Collider>();
            if (playerCollider.Length == 0)
            {
                Debug.LogError($"[DockingZone] ❌ Spieler '{player.name}' hat KEINEN Collider! Mindestens ein Collider erforderlich.", player);
            }
            else
            {
                Debug.Log($"[DockingZone] ✓ Spieler hat {playerCollider.Length} Collider.");
            }
            
            // Prüfe Distanz zwischen Player und Station
            float dist = Vector3.Distance(transform.position, player.transform.position);
            Debug.Log($"[DockingZone] 📏 Aktuelle Distanz zur Station: {dist:F1}m (Trigger-Radius: {dockRange}m)");
            
            // Compares centre distances with dockRange, which matches the real trigger only for a
            // sphere sized by ApplyTriggerRadius.
            if (dist < dockRange)
            {
                Debug.LogWarning($"[DockingZone] ⚠️ Spieler ist BEREITS in Trigger-Range! Falls kein Trigger kommt → Problem mit Setup.");
            }
        }

        /// <summary>
        /// Only alignment changes are handled here; leaving the trigger is OnTriggerExit's job.
        /// _playerInRange is flipped before each invoke, so each event fires once per change. With
        /// requireAlignmentForButton off, both branches are skipped and only the trigger callbacks
        /// set the state.
        /// </summary>
        private void Update()
        {
            // Falls Spieler in Range ist: Kontinuierlich prüfen ob noch Alignment vorhanden
            if (_playerInRange && _playerShip != null && requireAlignmentForButton && !IsPlayerInApproachCorridor())
            {
                _playerInRange = false;
                OnPlayerExitRange?.Invoke();
            }
            // Spieler im Trigger, aber (noch) nicht ausgerichtet: prüfen ob er in die Schneise einfliegt
            else if (!_playerInRange && _playerShip != null && requireAlignmentForButton && IsPlayerInApproachCorridor())
            {
                _playerInRange = true;
                OnPlayerEnterRange?.Invoke(this);
            }
        }

        private void OnTriggerEnter(Collider other)
        {
            var rb = other.attachedRigidbody;
            Debug.Log($"[DockingZone] 🔵 TRIGGER ENTER: '{other.name}' (Tag: '{other.tag}', Rigidbody: {(rb != null ? rb.name : "NONE")})");
            
            // The tag is read from the entering collider's own GameObject, so a ship whose
            // colliders sit on children needs the tag there too.
            if (!other.CompareTag("Player"))
            {
                Debug.Log($"[DockingZone] Objekt hat nicht Tag 'Player' - ignoriert.");
                return;
            }

            // Spawn-Grace-Window: Zone feuert leicht beim ersten Frame nach Player-Spawn
            // (wenn Spieler direkt neben der Station spawnt). Ignoriere das.
            if (Time.time - BrasaVia.Core.PlayerSpawner.LastSpawnTime < 1.0f)
            {
                Debug.Log($"[DockingZone] ⏱️ Zu früh nach Player-Spawn ({Time.time - BrasaVia.Core.PlayerSpawner.LastSpawnTime:F2}s) - Trigger ignoriert.");
                return;
            }

            // Recorded even when the ship is not yet aligned, so Update can still raise the enter
            // event once it flies into the funnel.
            _playerShip = other.gameObject;
            Debug.Log($"[DockingZone] ✅ Spieler erkannt: {_playerShip.name}");

            // Pruefen ob Spieler in der Docking-Schneise steht
            if (requireAlignmentForButton && !IsPlayerInApproachCorridor())
            {
                Debug.Log($"[DockingZone] ⚠️ Spieler in Reichweite, aber NICHT in Docking-Schneise (Winkel zu groß).");
                return; // noch nicht angezeigt wenn nicht ausgerichtet
            }

            _playerInRange = true;
            Debug.Log($"[DockingZone] 🎯 Spieler in Docking-Zone: {stationName}");
            Debug.Log($"[DockingZone] 🔔 Event OnPlayerEnterRange wird gefeuert...");
            OnPlayerEnterRange?.Invoke(this);
            
            // Checked after invoking purely for logging: null here means nobody was subscribed at
            // the moment of entry.
            if (OnPlayerEnterRange == null)
            {
                Debug.LogError($"[DockingZone] ❌ Kein Listener für OnPlayerEnterRange Event registriert!");
            }
        }

        private void OnTriggerExit(Collider other)
        {
            if (!other.CompareTag("Player")) return;
            // Clears both fields and fires the exit event even when no enter event was ever sent
            // because the ship never aligned.
            _playerInRange = false;
            _playerShip    = null;
            Debug.Log($"[DockingZone] Spieler verlässt Docking-Zone: {stationName}");
            OnPlayerExitRange?.Invoke();
        }

        /// <summary>Prüft ob Player in der Schneise steht - Trichter zur Station hin</summary>
        private bool IsPlayerInApproachCorridor()
        {
            // Without a ship or a dock transform the result is false, which with
            // requireAlignmentForButton means the dock button never appears.
            if (_playerShip == null || dockPoint == null) return false;
            
            // Richtung von Player zur Station (normalisiert)
            Vector3 playerToStation = (dockPoint.position - _playerShip.transform.position).normalized;
            
            // Schneisen-Richtung (zeigt zur Station)
            Vector3 stationForward = dockPoint.forward;
            
            // Winkel zwischen Richtung zur Station und Schneise
            float angleToOptimal = Vector3.Angle(playerToStation, stationForward);
            
            // Distanz zur Station berechnen
            float distToStation = Vector3.Distance(_playerShip.transform.position, dockPoint.position);
            
            // Trichter-Effekt: Erlaubter Winkel wird mit abnehmender Distanz enger
            // In großer Entfernung: breit erlaubt (maxAngleAtMaxRange, z.B. 150° = breites Ziel)
            // In naher Entfernung: eng erlaubt (minAngleAtMinRange, z.B. 30° = präzise)
            
            // Faktor: 0 = am Rand (minApproachDistance), 1 = maximal (dockRange)
            float trichterFactor = Mathf.InverseLerp(minApproachDistance, dockRange, distToStation);
            
            // Erlaubter Winkel: Interpoliert zwischen eng (nah) und breit (weit)
            float allowedAngle = Mathf.Lerp(minAngleAtMinRange, maxAngleAtMaxRange, trichterFactor);
            
            // Ergebnis: Ist Winkel innerhalb des erlaubten Trichters?
            bool isAligned = angleToOptimal <= allowedAngle;
            
            // Debug: Zeige Trichter-Details
            if (!isAligned)
            {
                Debug.Log($"[DockingZone] Außerhalb Trichter: {distToStation:F0}m entfernt, Winkel {angleToOptimal:F1}° > erlaubt {allowedAngle:F1}°");
            }
            else
            {
                Debug.Log($"[DockingZone] ✅ Im Trichter: {distToStation:F0}m, Winkel {angleToOptimal:F1}° ≤ {allowedAngle:F1}°");
            }
            
            // Example with defaults: a ship 175 m from the dock point gives InverseLerp(50, 300,
            // 175) = 0.5 and an allowed angle of Lerp(30, 150, 0.5) = 90°. A ship straight down
            // the corridor, behind the dock point along -forward, measures 0°. Distance is taken
            // from dockPoint, while the trigger is centred on this object's collider.
            return isAligned;
        }

        /// <summary>Aufruf vom Spieler-UI (Dock-Button)</summary>
        public void RequestDock()
        {
            // Nothing happens unless the ship currently counts as in range, so a stale button
            // press after leaving is ignored.
            if (!_playerInRange) return;

            if (maxDockSpeed > 0)
            {
                // Looks the ship up by tag again instead of using _playerShip; when no Player
                // object or no Rigidbody is found the speed limit is not applied.
                var rb = GameObject.FindGameObjectWithTag("Player")?.GetComponent<Rigidbody>();
                if (rb != null && rb.linearVelocity.magnitude > maxDockSpeed)
                {
                    Debug.Log($"[DockingZone] Zu schnell! ({rb.linearVelocity.magnitude:F0} > {maxDockSpeed})");
                    return;
                }
            }

            Debug.Log($"[DockingZone] Andocken an: {stationName}");
            // Listeners hear the dock before session state is written and before the scene load
            // starts.
            OnDockConfirmed?.Invoke(this);

            // Sektor VOR dem Docking speichern (für Wiedereintritt)
            if (BrasaVia.Core.GameSession.Instance != null)
            {
                // The current sector key is copied before the docked flags are set; the session is
                // simply not touched when no instance exists.
                BrasaVia.Core.GameSession.Instance.LastSectorBeforeDocking = BrasaVia.Core.GameSession.Instance.CurrentSectorKey;
                BrasaVia.Core.GameSession.Instance.IsDocked = true;
                BrasaVia.Core.GameSession.Instance.DockedStationKey  = stationKey;
                BrasaVia.Core.GameSession.Instance.DockedStationName = stationName;
                Debug.Log($"[DockingZone] Sektor vor Docking gespeichert: '{BrasaVia.Core.GameSession.Instance.LastSectorBeforeDocking}'");
            }

            // With no network client the dock still proceeds locally.
            BrasaVia.Network.ZoneClient.Instance?.SendPlayerDocked();

            // State VOR SceneLoad - FallbackInitializer in Hangar liest den State bei Awake
            BrasaVia.Core.GameStateManager.Instance?.TransitionTo(
                BrasaVia.Core.GameStateManager.GameState.Docking, "RequestDock");

            // Must remain the final step, so that everything the hangar scene reads is written
            // before loading begins.
            BrasaVia.Core.SceneLoader.Load("Hangar");
        }

        // ── Andock-Schneise zeichnen ──────────────────────────────────────

        private void DrawApproachCorridor()
        {
            // Without a dock transform the LineRenderer stays visible and no lights are placed.
            if (dockPoint == null) return;

            // Parent-LineRenderer ausblenden – Lichtleisten sind der Ersatz
            approachLine.enabled = false;

            Vector3 fwd   = dockPoint.forward;   // zeigt zur Station
            Vector3 right = dockPoint.right;

            // Example with defaults: 200 / 30 gives 6 steps, so both arrays hold 7 points.
            int steps = Mathf.FloorToInt(approachLength / dotSpacing);

            Vector3[] leftPoints  = new Vector3[steps + 1];
            Vector3[] rightPoints = new Vector3[steps + 1];

            for (int i = 0; i <= steps; i++)
            {
                // Max(steps, 1) avoids dividing by zero when approachLength is shorter than
                // dotSpacing; t is then 0 and the single row uses innerSideOffset. Example, row 3
                // of 6: t = 0.5, half-width Lerp(6, 40, 0.5) = 23 m.
                float t    = (float)i / Mathf.Max(steps, 1); // 0=Station ... 1=Ende
                float side = Mathf.Lerp(innerSideOffset, outerSideOffset, t);
                // Rows step backwards along -forward, so the corridor lies on the side from which
                // an aligned ship approaches.
                Vector3 center = dockPoint.position - fwd * (i * dotSpacing);
                leftPoints[i]  = center - right * side;
                rightPoints[i] = center + right * side;
            }

            // Führungslinien zwischen den Reihen
            if (showRailLines)
            {
                CreateRailLine("LeftRail",  leftPoints);
                CreateRailLine("RightRail", rightPoints);
            }

            // Leuchtpunkte an beiden Seiten der Schneise
            if (dockLightPrefab != null)
            {
                _lightRows.Clear();

                for (int i = 0; i <= steps; i++)
                {
                    // Lights are parented to the LineRenderer's transform while keeping their
                    // world positions, and Quaternion.identity ignores the dock's rotation.
                    GameObject l = UnityEngine.Object.Instantiate(dockLightPrefab,
                        leftPoints[i], Quaternion.identity, approachLine.transform);
                    GameObject r = UnityEngine.Object.Instantiate(dockLightPrefab,
                        rightPoints[i], Quaternion.identity, approachLine.transform);

                    var dl = l.GetComponent<DockLight>();
                    var dr = r.GetComponent<DockLight>();
                    // A row is only sequenced when both lights carry DockLight; otherwise its
                    // objects stay in the scene but never change state.
                    if (dl != null && dr != null)
                    {
                        _lightRows.Add(new DockLight[] { dl, dr });
                    }
                }

                StartCoroutine(RunSequencer());
            }
        }

        /// <summary>
        /// Chases one lit row from the far end toward the dock point. With 7 rows, active 0 lights
        /// index 6, then 5, down to 0, and the modulo wraps active back to 0. Each tick first
        /// switches every light off, so exactly one row is lit at a time. total is read once, so
        /// rows added afterwards are not included.
        /// </summary>
        private System.Collections.IEnumerator RunSequencer()
        {
            int total  = _lightRows.Count;
            int active = 0;
            if (total == 0) yield break;

            while (true)
            {
                // Alle aus
                foreach (var row in _lightRows)
                    foreach (var l in row) l.SetState(false);

                // Index vom Ende (letzte Reihe bis zur ersten)
                int last = total - 1 - active;
                if (last >= 0 && last < total)
                    foreach (var l in _lightRows[last]) l.SetState(true);

                active = (active + 1) % total;
                yield return new WaitForSeconds(sequenceInterval);
            }
        }

        /// <summary>Erstellt einen ununterbrochenen LineRenderer entlang allen Punkten</summary>
        private void CreateRailLine(string lineName, Vector3[] points)
        {
            var go = new GameObject(lineName);
            // Positions are world-space because useWorldSpace is set below, so parenting only
            // groups the object in the hierarchy.
            go.transform.SetParent(approachLine.transform, true);

            var lr           = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.positionCount = points.Length;
            lr.startWidth    = 0.5f;
            lr.endWidth      = 0.5f;
            lr.alignment     = LineAlignment.View;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // Leuchtender Sci-Fi-Stil
            lr.material = new Material(Shader.Find("Sprites/Default"));
            // Alpha fades from 0.9 at points[0], the row at the dock point, to 0 at the far end of
            // the corridor.
            var grad = new Gradient();
            grad.SetKeys(
                new GradientColorKey[] {
                    new GradientColorKey(Color.cyan, 0f),
                    new GradientColorKey(Color.cyan, 1f)
                },
                new GradientAlphaKey[] {
                    new GradientAlphaKey(0.9f, 0f),
                    new GradientAlphaKey(0f,   1f)
                });
            lr.colorGradient = grad;

            lr.SetPositions(points);
        }


        /// <summary>
        /// Drawn in the editor only while selected: the translucent sphere shows dockRange around
        /// this object, the cyan line runs approachLength back from the dock point, and the wire
        /// sphere marks the dock point.
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            // Trigger-Radius
            Gizmos.color = new Color(0f, 1f, 0.5f, 0.15f);
            Gizmos.DrawSphere(transform.position, dockRange);

            // Andockschneise in der Szene sichtbar machen
            if (dockPoint != null)
            {
                Gizmos.color = Color.cyan;
                Gizmos.DrawLine(dockPoint.position,
                    dockPoint.position - dockPoint.forward * approachLength);
                Gizmos.DrawWireSphere(dockPoint.position, 8f);
            }
        }
    }
}
