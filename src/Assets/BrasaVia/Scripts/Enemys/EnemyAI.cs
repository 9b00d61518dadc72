/*
 * Drives one enemy ship as a per-frame state machine that picks a target, chooses between
 * patrolling, chasing, attacking and fleeing, and turns each choice into calls on the sibling
 * EnemyMovementController. Nothing runs until a config asset is assigned. From then on, every
 * Update first rescans for the player, which may switch the state, and then runs the handler for
 * the current state. State changes go through TransitionTo, which runs entry logic such as
 * regenerating patrol points or dying. Damage arrives through TakeDamage, allies are alerted
 * through AlertTo, and death is announced through the OnDied event before the object is
 * deactivated.
 */
using System;
using UnityEngine;

namespace BrasaVia.Enemys
{
    /// <summary>
    /// KI-Controller fuer Feindschiffe.
    /// 
    /// Folgt dem Unity-Naming-Prinzip: Jede .cs-Datei = 1 MonoBehaviour.
    /// Datei "EnemyAI.cs" enthaelt class "EnemyAI" : MonoBehaviour.
    /// 
    /// KEINE separaten Scripts fuer Patrol/Chase/Attack -> alles innerhalb des State-Machines.
    /// </summary>
    [RequireComponent(typeof(Collider))]
    [RequireComponent(typeof(EnemyMovementController))]
    public class EnemyAI : MonoBehaviour
    {
        // =========================================================
        // CONFIG
        // =========================================================

        [Header("KI-Konfiguration")]
        public AIBehaviorConfig config;

        // =========================================================
        // REFERENZEN
        // =========================================================

        [Header("Referenzen")]
        [Tooltip("Waffenhalterungen des Schiffs (z.B. links + rechts). " +
                 "Für Richtungsberechnung wird Mount[0] genutzt.")]
        public Transform[] weaponMounts = Array.Empty<Transform>();

        /// <summary>
        /// Fetched in Awake; every movement helper below checks it for null, so a missing
        /// controller leaves the AI making decisions without moving.
        /// </summary>
        private EnemyMovementController _movement;

        // =========================================================
        // STATE
        // =========================================================

        public EnemyState CurrentState { get; private set; }

        /// <summary>
        /// Hidden from the Inspector but read in Awake to fill _hp, so a new value must be set
        /// before Awake to take effect; it is also the divisor for both flee thresholds.
        /// </summary>
        [HideInInspector] public float maxHp = 500f;

        private float        _hp;
        private Transform    _target;
        private Vector3      _spawnPos;
        /// <summary>
        /// Holds the four waypoints circling the spawn point, rebuilt on each entry into Patrol.
        /// </summary>
        private Vector3[]    _patrolPoints = Array.Empty<Vector3>();
        private int          _patrolIndex;
        private float        _patrolWaitTimer;
        private bool         _waitingAtWaypoint;
        /// <summary>
        /// Holds the Time.time after which the next shot may fire; it starts at zero, so the first
        /// shot in Attack is immediate.
        /// </summary>
        private float        _nextFireTime;
        private bool         _initialized;

        // =========================================================
        // UNITY
        // =========================================================

        private void Awake()
        {
            _hp       = maxHp;
            // Captured once, so patrol circles stay centred where the ship woke up, even after it
            // has chased far away.
            _spawnPos = transform.position;
            _movement = GetComponent<EnemyMovementController>();
        }

        private void Start()
        {
            if (_movement == null)
            {
                Debug.LogError($"[EnemyAI] {gameObject.name} - EnemyMovementController fehlt! Füge Komponente hinzu.");
            }
            // Try to initialize immediately
            TryInitialize();
        }

        private void Update()
        {
            // Until a config arrives, each frame only retries initialization; no scanning or state
            // logic runs.
            if (!_initialized)
            {
                TryInitialize();
                return;
            }

            if (CurrentState == EnemyState.Dead) return;

            // Scanning runs before the state handler, so a flee or chase decision takes effect in
            // the same frame.
            ScanForTarget();

            switch (CurrentState)
            {
                case EnemyState.Idle:   UpdateIdle();   break;
                case EnemyState.Patrol: UpdatePatrol(); break;
                case EnemyState.Chase:  UpdateChase();  break;
                case EnemyState.Attack: UpdateAttack(); break;
                case EnemyState.Flee:   UpdateFlee();   break;
            }
        }
        
        // =========================================================
        // INITIALIZATION
        // =========================================================
        
        private void TryInitialize()
        {
            if (_initialized) return;
            
            if (config == null)
            {
                // Auf Config warten
                return;
            }
            
            Debug.Log($"[EnemyAI] {gameObject.name} initialisiert - Config: {config.displayName}, Speed: {config.speedModifier}, PatrolRadius: {config.patrolRadius}");
            
            // Points are built here directly because TransitionTo ignores a transition into the
            // state already held, and in that case its Patrol entry logic would not run.
            GeneratePatrolPoints();
            
            if (_patrolPoints.Length == 0)
            {
                Debug.LogWarning($"[EnemyAI] {gameObject.name} - KEINE Patrol-Punkte generiert! Config.patrolRadius = {config.patrolRadius}");
            }
            else
            {
                Debug.Log($"[EnemyAI] {gameObject.name} - {_patrolPoints.Length} Patrol-Punkte generiert");
            }
            
            TransitionTo(EnemyState.Patrol);
            // Set after the transition so that later calls return at the guard at the top.
            _initialized = true;
        }

        // =========================================================
        // STATE MACHINE: ÜBERGÄNGE
        // =========================================================

        /// <summary>
        /// Wechselt den Zustand mit sauberer Entry-Logik.
        /// Alle Patrol/Chase/Attack-Logik ist in DIESER Klasse zusammengefasst (kein separates Script!).
        /// </summary>
        private void TransitionTo(EnemyState next)
        {
            // Ignoring same-state transitions limits entry logic, such as regenerating points or
            // calling Die, to once per entry.
            if (CurrentState == next) return;
            CurrentState = next;

            switch (next)
            {
                case EnemyState.Patrol:
                    // Regenerating rerolls each waypoint's random height; _patrolIndex is kept, so
                    // the ship resumes at the same waypoint number.
                    GeneratePatrolPoints();
                    _waitingAtWaypoint = false;
                    break;

                case EnemyState.Dead:
                    Die();
                    break;
            }
        }
        
        // =========================================================
        // STATE MACHINE: UPDATE-LOGIKEN
        // =========================================================

        private void UpdateIdle()
        {
            // Von Idle direkt zu Patrol wechseln
            TransitionTo(EnemyState.Patrol);
        }

        private void UpdatePatrol()
        {
            if (config == null) return;

            // Keine Patrol-Punkte? Warnung & Stillsitzen
            if (_patrolPoints.Length == 0)
            {
                Debug.LogWarning($"[EnemyAI] {gameObject.name} Patrol: Keine Punkte! Bleibe stehen.");
                return;
            }

            if (_waitingAtWaypoint)
            {
                _patrolWaitTimer -= Time.deltaTime;
                if (_patrolWaitTimer <= 0f)
                {
                    _waitingAtWaypoint = false;
                    // Advances cyclically through the points; with four points, index 3 wraps to
                    // 0.
                    _patrolIndex = (_patrolIndex + 1) % _patrolPoints.Length;
                    Debug.Log($"[EnemyAI] {gameObject.name} Patrol: Nächster Waypoint {_patrolIndex}/{_patrolPoints.Length}");
                }
                return;
            }

            Vector3 target = _patrolPoints[_patrolIndex];
            float dist = Vector3.Distance(transform.position, target);

            // A waypoint counts as reached within 10 units; the ship then stops and waits
            // config.patrolWaitTime seconds before heading for the next one.
            if (dist < 10f)
            {
                _waitingAtWaypoint = true;
                _patrolWaitTimer = config.patrolWaitTime;
                Debug.Log($"[EnemyAI] {gameObject.name} Patrol: Waypoint erreicht (Distanz {dist:F1}m), warte {config.patrolWaitTime}s");
                if (_movement != null) _movement.Stop();
                return;
            }

            MoveToward(target, config.speedModifier);
        }

        private void UpdateChase()
        {
            if (config == null || _target == null)
            {
                TransitionTo(EnemyState.Patrol);
                return;
            }

            float dist = Vector3.Distance(transform.position, _target.position);

            // Giving up clears the target, so the next scan searches afresh instead of chasing a
            // stale one.
            if (dist > config.chaseAbandonRange)
            {
                _target = null;
                TransitionTo(EnemyState.Patrol);
                return;
            }

            // Together with the 1.5 factor in UpdateAttack, this forms a band: with attackRange
            // 100, the ship starts attacking at 100 units and only resumes chasing beyond 150, so
            // it does not flicker between the two states.
            if (dist <= config.attackRange)
            {
                TransitionTo(EnemyState.Attack);
                return;
            }

            // The controller clamps the multiplier into 0..1, so with speedModifier 0.5 the chase
            // runs at 0.6 of max speed.
            MoveToward(_target.position, config.speedModifier * 1.2f);
        }

        private void UpdateAttack()
        {
            if (config == null || _target == null)
            {
                TransitionTo(EnemyState.Patrol);
                return;
            }

            float dist = Vector3.Distance(transform.position, _target.position);

            if (dist > config.attackRange * 1.5f)
            {
                TransitionTo(EnemyState.Chase);
                return;
            }

            // Movement style and firing run every frame while in range; firing is rate-limited
            // inside TryFire.
            ApplyMovementStyle(dist);
            TryFire();
        }

        private void UpdateFlee()
        {
            if (_target == null) { TransitionTo(EnemyState.Patrol); return; }

            // The flee point is rebuilt each frame 500 units straight away from the target, so the
            // ship keeps running rather than arriving.
            Vector3 fleeDir = (transform.position - _target.position).normalized;
            Vector3 fleeTarget = transform.position + fleeDir * 500f;
            MoveToward(fleeTarget, (config?.speedModifier ?? 1f) * 1.5f);

            float dist = Vector3.Distance(transform.position, _target.position);
            // With chaseAbandonRange 300, the ship stops fleeing beyond 450 units; without a
            // config, only losing the target ends the flight.
            if (config != null && dist > config.chaseAbandonRange * 1.5f)
            {
                _target = null;
                TransitionTo(EnemyState.Patrol);
            }
        }
        
        // =========================================================
        // TARGET-SCANNING
        // =========================================================
        
        private void ScanForTarget()
        {
            // The checks run in order, and each may end the scan: a Suicidal ship that already has
            // a target skips everything, including both flee checks.
            if (config == null) return;

            // --- Suicidal — hat bereits Ziel, kein Ablassen ---
            if (config.personality == AIPersonality.Suicidal && _target != null)
                return;

            // --- Feiger — flieht sobald HP unter 50% fällt ---
            if (config.personality == AIPersonality.Coward
                && _hp / maxHp < 0.5f
                && _target != null
                && CurrentState != EnemyState.Flee)
            {
                // A Coward flees below half health regardless of fleeAtHpPercent; with maxHp 500,
                // it runs once hp drops under 250 while it has a target.
                TransitionTo(EnemyState.Flee);
                return;
            }

            // --- Normales FleeAtHp ---
            if (config.fleeAtHpPercent > 0f
                && (_hp / maxHp) <= config.fleeAtHpPercent
                && _target != null
                && CurrentState != EnemyState.Flee)
            {
                // fleeAtHpPercent is a fraction of maxHp: 0.25 with maxHp 500 triggers at 125 hp
                // or less, and 0 disables this check.
                TransitionTo(EnemyState.Flee);
                return;
            }

            // A new search runs only without a target or while patrolling, so a chasing or
            // attacking ship keeps its target until a state handler drops it.
            if (_target == null || CurrentState == EnemyState.Patrol)
            {
                var found = FindPlayerInRange(config.detectionRange);
                if (found != null)
                {
                    // The target is stored even when a Defensive ship keeps patrolling, so this
                    // search and the help call below repeat each frame while it patrols in range.
                    _target = found;

                    // --- Defensiv — erst nach nahem Angriff reagieren ---
                    if (config.personality == AIPersonality.Defensive)
                    {
                        // Nur aktiv werden wenn Spieler näher als 50% der Detection Range
                        float closeRange = config.detectionRange * 0.5f;
                        // With detectionRange 400, a Defensive ship engages only inside 200 units;
                        // TakeDamage also makes it engage when hit.
                        if (Vector3.Distance(transform.position, found.position) < closeRange)
                            TransitionTo(EnemyState.Chase);
                        // Ansonsten weiter patrollieren
                    }
                    else
                    {
                        TransitionTo(EnemyState.Chase);
                    }

                    // Hilferuf
                    if (config.callsForHelp) CallForHelp();
                }
            }
        }
        
        // =========================================================
        // HILFSMETHODEN
        // =========================================================

        private Transform FindPlayerInRange(float range)
        {
            // Only one object tagged Player is considered, looked up by tag on every call.
            GameObject player = GameObject.FindGameObjectWithTag("Player");
            if (player == null) return null;
            return Vector3.Distance(transform.position, player.transform.position) <= range
                ? player.transform : null;
        }

        /// <summary>
        /// Setzt Flugmuster-Modifikator für den Angriff.
        /// </summary>
        private void ApplyMovementStyle(float distToTarget)
        {
            if (config == null || _target == null) return;

            switch (config.movementStyle)
            {
                case MovementStyle.Orbit:
                    // Crossing the direction to the target with world up gives a horizontal
                    // sideways vector, so the ship circles at 0.8 speed; FaceTarget afterwards
                    // overrides the rotation the move set, keeping the nose on the target.
                    Vector3 orbitDir = Vector3.Cross(
                        (_target.position - transform.position).normalized, Vector3.up);
                    MoveInDirection(orbitDir, config.speedModifier * 0.8f);
                    FaceTarget(_target.position);
                    break;

                // Time.time % 2 below 1 picks right and otherwise left, so the sideways direction
                // flips every second.
                case MovementStyle.Strafe:
                    // Hin-und-her-Seitenbewegung
                    Vector3 strafeDir = (Time.time % 2f < 1f)
                        ? transform.right : -transform.right;
                    MoveInDirection(strafeDir, config.speedModifier * 0.7f);
                    FaceTarget(_target.position);
                    break;

                // Retreats only while closer than 0.8 of attackRange, for example under 80 units
                // with attackRange 100; between that and the attack limit, it only turns.
                case MovementStyle.Sniper:
                    // Hält Abstand — weicht bei Annäherung aus
                    if (distToTarget < config.attackRange * 0.8f)
                    {
                        Vector3 evade = -(_target.position - transform.position).normalized;
                        MoveInDirection(evade, config.speedModifier);
                    }
                    FaceTarget(_target.position);
                    break;

                // Swarm keeps closing at 1.5 times speedModifier (before the controller's clamp)
                // instead of holding position.
                case MovementStyle.Swarm:
                    // Schneller Direktvektor — überrennt den Spieler
                    MoveToward(_target.position, config.speedModifier * 1.5f);
                    break;

                case MovementStyle.Stationary:
                    FaceTarget(_target.position);
                    // Keine Bewegung
                    break;

                // Styles without a case give no movement input during Attack.
                default: break; // DirectChase — wird in UpdateChase gehandhabt
            }
        }

        private void TryFire()
        {
            if (config == null || _target == null) return;

            // The rate is shots per second: 2 gives 0.5 s between shots, and the 0.05 floor caps
            // the gap at 20 s even for zero or negative rates.
            float interval = 1f / Mathf.Max(0.05f, config.fireRateModifier);
            if (Time.time < _nextFireTime) return;
            _nextFireTime = Time.time + interval;

            // Only the first mount sets the aim origin; with no mounts, the ship's own position is
            // used.
            Vector3 origin = weaponMounts.Length > 0
                ? weaponMounts[0].position : transform.position;
            Vector3 direction = (_target.position - origin).normalized;

            // SendMessage reaches FireWeapon methods on components of this same GameObject; with
            // no receiver, nothing happens.
            SendMessage("FireWeapon", direction, SendMessageOptions.DontRequireReceiver);
        }

        private void MoveToward(Vector3 destination, float speedMult)
        {
            if (_movement == null) return;
            _movement.MoveTowards(destination, speedMult);
        }

        private void MoveInDirection(Vector3 dir, float speedMult)
        {
            if (_movement == null) return;
            _movement.MoveInDirection(dir, speedMult);
        }

        private void FaceTarget(Vector3 target)
        {
            if (_movement == null) return;
            _movement.LookAt(target);
        }

        private void GeneratePatrolPoints()
        {
            if (config == null)
            {
                _patrolPoints = Array.Empty<Vector3>();
                return;
            }
            // Nutzt config.patrolRadius für Patrol-Punkte
            int count = 4;
            _patrolPoints = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                // Produces angles of 0, 90, 180 and 270 degrees: with patrolRadius 200, the points
                // lie at (200,y,0), (0,y,200), (-200,y,0) and (0,y,-200) relative to spawn, each
                // with its own height y in -20..20.
                float   angle  = (360f / count) * i * Mathf.Deg2Rad;
                Vector3 offset = new Vector3(
                    Mathf.Cos(angle) * config.patrolRadius,
                    UnityEngine.Random.Range(-20f, 20f),
                    Mathf.Sin(angle) * config.patrolRadius
                );
                _patrolPoints[i] = _spawnPos + offset;
            }
        }

        /// <summary>
        /// Reused buffer for the overlap query; at most 20 colliders are returned, so allies beyond
        /// the first 20 hits are not alerted.
        /// </summary>
        private readonly Collider[] _helpCallBuffer = new Collider[20];

        private void CallForHelp()
        {
            if (config == null) return;
            int count = Physics.OverlapSphereNonAlloc(transform.position, config.helpCallRadius, _helpCallBuffer);
            for (int i = 0; i < count; i++)
            {
                var col = _helpCallBuffer[i];
                // Skips this ship's own collider.
                if (col.gameObject == gameObject) continue;
                var ally = col.GetComponent<EnemyAI>();
                // Only patrolling allies are alerted; an alerted ally enters Chase with a target
                // set, so its own scan does not search again and the call does not cascade.
                if (ally != null && ally.CurrentState == EnemyState.Patrol && _target != null)
                    ally.AlertTo(_target);
            }
        }
        
        // =========================================================
        // ÖFFENTLICHE METHODEN
        // =========================================================

        public void AlertTo(Transform target)
        {
            // Dead ships ignore alerts, so a deactivated ship is not switched back to Chase.
            if (CurrentState == EnemyState.Dead) return;
            _target = target;
            TransitionTo(EnemyState.Chase);
        }

        public void TakeDamage(float amount)
        {
            if (CurrentState == EnemyState.Dead) return;
            _hp -= amount;
            // Reaching zero or below enters Dead; the Dead check above plus TransitionTo's
            // same-state guard make Die run once.
            if (_hp <= 0f) { TransitionTo(EnemyState.Dead); return; }

            // Defensiv-KI: Angriff erkannt → Aggro auf Spieler übernehmen
            if (config?.personality == AIPersonality.Defensive)
            {
                if (CurrentState == EnemyState.Idle || CurrentState == EnemyState.Patrol)
                {
                    // The 9999 range makes a hit Defensive ship engage the player from practically
                    // any distance, but only while idle or patrolling.
                    var player = FindPlayerInRange(9999f);
                    if (player != null) AlertTo(player);
                }
            }
        }

        private void Die()
        {
            // Listeners are notified while the object is still active, before it is deactivated.
            OnDied?.Invoke(this);
            gameObject.SetActive(false);
        }

        public event Action<EnemyAI> OnDied;

        /// <summary>
        /// Draws the detection (yellow), attack (red) and help-call (cyan) radii around the
        /// selected ship in the editor.
        /// </summary>
        void OnDrawGizmosSelected()
        {
            if (config == null) return;
            Gizmos.color = Color.yellow;
            Gizmos.DrawWireSphere(transform.position, config.detectionRange);
            Gizmos.color = Color.red;
            Gizmos.DrawWireSphere(transform.position, config.attackRange);
            if (config.callsForHelp)
            {
                Gizmos.color = Color.cyan;
                Gizmos.DrawWireSphere(transform.position, config.helpCallRadius);
            }
        }
    }
}
