/*
 * Turns a loadout list into runtime weapon slots and, each frame, fires the enabled ones at the
 * TargetingSystem's current target when range, angle, cooldown, burst and energy or ammo all allow
 * it. Awake builds the dbName lookup that ApplyLoadout depends on; ApplyLoadout then clears and
 * rebuilds the slot list and raises OnLoadoutApplied. Update ticks the shared energy pool and each
 * slot's timers, TryAutoFire checks whether a shot is allowed, and FireProjectile spawns it while
 * cycling muzzles. When the target is a remote player ship or a world entity ghost, no local
 * projectile is spawned; HandleFireIntent instead sends a throttled bitmask of enabled slots while
 * the zone client is connected.
 */
using System.Collections.Generic;
using BrasaVia.Core;
using BrasaVia.Enemys;
using UnityEngine;

namespace BrasaVia.Weapons
{
    /// <summary>
    /// Weapon runtime: applies the player's equipped loadout (weapon mounts + ammunition)
    /// and auto-fires at the targeted enemy from the mount geometry of the local ship prefab.
    ///
    /// Loadout flow: GameSession.EquippedWeapons
    ///   → ApplyLoadout() resolves each slot's weapon name to a local AmmunitionData (matched by dbName)
    ///   → AmmunitionData supplies the Projectile prefab + weapon/ammunition stats.
    /// Weapon mounts (possible slot positions) live on the ship prefab.
    /// </summary>
    public class WeaponSystem : MonoBehaviour
    {
        // Ammunition assets indexed by DB weapon name ('weapon_types.name').
        private Dictionary<string, AmmunitionData> _ammoLookup;

        // Slots resolved from the loadout (never serialized — configured at runtime)
        private readonly List<RuntimeSlot> _slots = new List<RuntimeSlot>();

        /// <summary>Mount slot = possible weapon position on the ship prefab (index 0..n in the list).</summary>
        [System.Serializable]
        public class WeaponMount
        {
            /// <summary>
            /// Array order is the firing order FireProjectile cycles through;
            /// TryGetMountLocalPosition averages these points.
            /// </summary>
            [Tooltip("Mündungspunkte für diesen Slot (Muzzle Cycling)")]
            public Transform[] muzzles = System.Array.Empty<Transform>();
        }

        /// <summary>
        /// A loadout's SlotIndex indexes this list, so its count caps which slot indices can be
        /// equipped.
        /// </summary>
        [Header("Weapon Mounts (Prefab — Reihenfolge = Slot 0, 1, 2 …)")]
        [Tooltip("Physische Mündungspositionen auf dem Schiff. Anzahl = max. Waffen-Slots dieses Prefabs.")]
        [SerializeField] private List<WeaponMount> weaponMounts = new List<WeaponMount>();

        /// <summary>
        /// Awake indexes these by dbName; a later asset with the same name, ignoring case, replaces
        /// an earlier one.
        /// </summary>
        [Header("Verfügbare Munitionstypen")]
        [Tooltip("Alle AmmunitionData-Assets die dieses Schiff nutzen kann. dbName muss mit weapon_types.name übereinstimmen.")]
        [SerializeField] private AmmunitionData[] availableAmmo = System.Array.Empty<AmmunitionData>();

        /// <summary>
        /// Handed to every locally spawned Projectile as its raycast mask.
        /// </summary>
        [Header("Target Settings")]
        [SerializeField] private LayerMask projectileTargetMask;

        /// <summary>
        /// The pool starts full in Start and is shared by all Energy-type slots.
        /// </summary>
        [Header("Energy Settings")]
        [SerializeField] private float maxEnergy       = 100f;
        /// <summary>
        /// Energy per second; at 20 an empty pool of 100 refills in 5 s.
        /// </summary>
        [SerializeField] private float energyRegenRate  = 20f;

        [Header("Netzwerk (server-autoritativer PvP)")]
        [Tooltip("Sende-Rate der Fire-Intent (Keep-Alive) bei Spieler-Zielen, in Hz.")]
        [SerializeField] private float fireIntentSendHz = 4f;

        /// <summary>
        /// Accumulates only on frames that reach the throttle, meaning connected with a remote ship
        /// or ghost targeted.
        /// </summary>
        private float _fireIntentTimer;
        /// <summary>
        /// Post-incremented on every sent intent, so the first intent carries 0.
        /// </summary>
        private uint  _fireIntentTick;

        // ── Cached Components ─────────────────────────────────────────────────
        private TargetingSystem _targeting;
        private FreeAimController _freeAim;
        private float _currentEnergy;

        // ── Lifecycle ─────────────────────────────────────────────────────────
        private void Awake()
        {
            // Case-insensitive keys let a loadout name such as "Autocannon_MK1" match the dbName
            // "autocannon_mk1".
            _ammoLookup = new Dictionary<string, AmmunitionData>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var ammo in availableAmmo)
            {
                if (ammo != null && !string.IsNullOrEmpty(ammo.dbName))
                    _ammoLookup[ammo.dbName] = ammo;
            }
        }

        private void Start()
        {
            // If neither the singleton nor a scene search finds a TargetingSystem, Update never
            // fires and HandleFireIntent returns early.
            _targeting = TargetingSystem.Instance ?? FindFirstObjectByType<TargetingSystem>();
            if (_targeting == null)
                Debug.LogError("[WeaponSystem] TargetingSystem nicht gefunden! Starte aus Boot.unity.");
            // Optional; when it is absent or inactive, aim falls back to target prediction or the
            // muzzle direction.
            _freeAim        = GetComponent<FreeAimController>();
            _currentEnergy  = maxEnergy;
        }

        private void Update()
        {
            if (_currentEnergy < maxEnergy)
                _currentEnergy = Mathf.Min(_currentEnergy + energyRegenRate * Time.deltaTime, maxEnergy);

            // Timers tick for every slot, enabled or not and with or without a target, and may go
            // slightly negative; every check tests only > 0.
            foreach (var slot in _slots)
            {
                if (slot.fireCooldown > 0f)
                    slot.fireCooldown -= Time.deltaTime;
                if (slot.burstCooldownTimer > 0f)
                    slot.burstCooldownTimer -= Time.deltaTime;
            }

            // Nur gültige, angreifbare Ziele
            if (_targeting != null && _targeting.HasTarget && _targeting.IsCombatTarget())
            {
                // Local firing needs both a target and IsCombatTarget; disabled slots keep their
                // timers but never shoot.
                foreach (var slot in _slots)
                {
                    if (slot.enabled)
                        TryAutoFire(slot);
                }
            }
            else
            {
                // Burst abbrechen wenn Ziel weg
                foreach (var slot in _slots)
                    slot.burstShotsFired = 0;
            }

            // Runs every frame independently of the local firing checks, so intents keep flowing
            // while slots cool down or lack ammo.
            HandleFireIntent();
        }

        // ── Server-autoritativer PvP: Feuer-Intent an den Server ───
        // Tick-Throttle (fireIntentSendHz).
        private void HandleFireIntent()
        {
            // Offline, the target is fought only with local projectiles.
            var zc = Network.ZoneClient.Instance;
            if (zc == null || !zc.IsConnected) return; // SP / Offline: NICHTS senden

            // Unlike local firing, this checks only HasTarget and not IsCombatTarget.
            bool hasCombatTarget = _targeting != null && _targeting.HasTarget;
            Transform targetGo = hasCombatTarget ? _targeting.CurrentTarget : null;
            if (targetGo == null) return; // Ziel-Wechsel ohne neues Ziel → kein Intent

            // A RemotePlayerShip takes precedence; a ghost is looked up only when none is found.
            var rps = targetGo.GetComponentInParent<Network.RemotePlayerShip>();
            var ghost = rps == null ? targetGo.GetComponentInParent<Network.WorldEntityGhost>() : null;
            if (rps == null && ghost == null) return;

            _fireIntentTimer += Time.deltaTime;
            float interval = fireIntentSendHz > 0f ? 1f / fireIntentSendHz : 0.25f;
            if (_fireIntentTimer < interval) return;
            _fireIntentTimer = 0f;

            // One bit per enabled slot index, so slots 0 and 2 enabled give binary 101 = 5;
            // indices of 32 or more do not fit in a uint and are left out.
            uint slotMask = 0;
            foreach (var slot in _slots)
            {
                if (slot.enabled && slot.slotIndex >= 0 && slot.slotIndex < 32)
                    slotMask |= (1u << slot.slotIndex);
            }
            // The timer has already been reset, so with no enabled slot the next attempt also
            // waits a full interval.
            if (slotMask == 0) return;

            if (rps != null) zc.SendFireIntent(rps.PlayerId, slotMask, _fireIntentTick++, (byte)Network.TargetKind.Player);
            else             zc.SendFireIntent(ghost.EntityId, slotMask, _fireIntentTick++, (byte)Network.TargetKind.Entity);
        }

        // ── Loadout (public API) ──────────────────────────────────────────────

        /// <summary>
        /// Konfiguriert die Waffen-Slots aus dem Loadout-Datensatz (von GameSession.EquippedWeapons).
        /// Jeder Loadout-Slot bestimmt den Weapon-Namen → sucht AmmunitionData per dbName.
        /// Übernimmt CurrentAmmo aus dem Loadout, sonst die Startmenge des Assets.
        /// SlotIndex muss unter weaponMounts.Count liegen, sonst wird der Slot übersprungen.
        /// </summary>
        public void ApplyLoadout(List<GameSession.WeaponLoadout> loadout)
        {
            // Clearing first drops the previous slots even when the new loadout is empty or every
            // entry is rejected.
            _slots.Clear();

            if (loadout == null || loadout.Count == 0)
            {
                Debug.LogWarning("[WeaponSystem] ApplyLoadout: Kein Loadout vorhanden — keine Waffen.");
                // The event is raised even for an empty loadout, so listeners can clear their UI.
                OnLoadoutApplied?.Invoke();
                return;
            }

            foreach (var lo in loadout)
            {
                int slotIdx = lo.SlotIndex;
                // Entries pointing past the prefab's mounts cannot be placed, because muzzles come
                // from weaponMounts[slotIdx].
                if (slotIdx < 0 || slotIdx >= weaponMounts.Count)
                {
                    Debug.LogWarning($"[WeaponSystem] SlotIndex {slotIdx} außerhalb weaponMounts ({weaponMounts.Count}) — übersprungen.");
                    continue;
                }

                // A missing lookup, meaning ApplyLoadout ran before Awake, rejects every entry the
                // same way an unknown name does.
                if (_ammoLookup == null || !_ammoLookup.TryGetValue(lo.WeaponName, out var ammo))
                {
                    Debug.LogWarning($"[WeaponSystem] Kein AmmunitionData für '{lo.WeaponName}' — dbName in Asset gesetzt?");
                    continue;
                }

                // New slots start disabled, so nothing fires until SetSlotEnabled turns them on; a
                // CurrentAmmo of zero or less is replaced by the asset's startAmount.
                var slot = new RuntimeSlot
                {
                    ammo         = ammo,
                    displayName  = !string.IsNullOrEmpty(lo.DisplayName) ? lo.DisplayName : ammo.displayName,
                    slotIndex    = slotIdx,
                    muzzles      = weaponMounts[slotIdx].muzzles,
                    // Slot startet deaktiviert.
                    enabled      = false,
                    // Munitionsstand aus dem Loadout, sonst Startmenge
                    currentAmmo  = lo.CurrentAmmo > 0 ? lo.CurrentAmmo : ammo.startAmount,
                    fireGroup    = lo.FireGroup,
                    weaponClass  = lo.WeaponClass,
                };
                // Stats aus dem Loadout. Sind sie 0,
                // fällt EffectiveDamage/Range/FireRate auf die SO-Werte zurück.
                if (lo.BaseDamage > 0f)
                    slot.overrideDamage = lo.BaseDamage;
                else
                    Debug.LogWarning($"[FALLBACK] WeaponSystem: Kein DB-Damage für '{lo.WeaponName}' — SO-Wert wird verwendet.");

                // Overrides stay 0 when absent, and a 0 makes the Effective properties use the
                // asset value.
                if (lo.MaxRange > 0f)
                    slot.overrideRange = lo.MaxRange;
                else
                    Debug.LogWarning($"[FALLBACK] WeaponSystem: Kein DB-Range für '{lo.WeaponName}' — SO-Wert wird verwendet.");

                // ReloadSec takes precedence; otherwise shots per second are inverted, so a
                // FireRate of 4 gives a 0.25 s cooldown.
                if (lo.ReloadSec > 0f)
                    slot.overrideFireRate = lo.ReloadSec;
                else if (lo.FireRate > 0f)
                    slot.overrideFireRate = 1f / lo.FireRate;
                else
                    Debug.LogWarning($"[FALLBACK] WeaponSystem: Kein DB-ReloadSec/FireRate für '{lo.WeaponName}' — SO-Wert wird verwendet.");

                // _slots follows loadout order, not SlotIndex, so UI index i and mount slot index
                // can differ; GetSlotIndex maps one to the other.
                _slots.Add(slot);
                Debug.Log($"[WeaponSystem] Slot {slotIdx}: '{lo.WeaponName}' geladen (startet deaktiviert, dmg={slot.EffectiveDamage:F0}, range={slot.EffectiveRange:F0}, fireGroup={slot.fireGroup}, ammo={slot.currentAmmo}, class='{slot.weaponClass}').");
            }

            OnLoadoutApplied?.Invoke();
        }

        /// <summary>
        /// Checks cost nothing until they pass: cooldown, burst pause, range, angle and burst limit
        /// come first, and energy or ammo is deducted only right before firing.
        /// </summary>
        private void TryAutoFire(RuntimeSlot slot)
        {
            if (slot.ammo == null) return;
            if (slot.fireCooldown > 0f) return;
            if (slot.burstCooldownTimer > 0f) return;

            // Compared against the loadout range when one is set, otherwise against the asset's
            // maxRange.
            if (_targeting.GetTargetDistance() > slot.EffectiveRange)      return;
            if (!_targeting.IsTargetInAngle(slot.ammo.maxFireAngle))         return;

            // Burst Fire Control
            if (slot.ammo.burstCount > 0 && slot.burstShotsFired >= slot.ammo.burstCount)
            {
                // The call that finds the burst full fires nothing and starts the pause; with
                // burstCount 10 and burstCooldown 2, ten shots are followed by a 2 s break.
                slot.burstCooldownTimer = slot.ammo.burstCooldown;
                slot.burstShotsFired = 0;
                return;
            }

            if (slot.ammo.type == AmmunitionType.Energy)
            {
                // Each energy shot costs half its effective damage, so 30 damage drains 15 energy;
                // with too little energy the shot is skipped and the burst count is unchanged.
                float cost = slot.EffectiveDamage * 0.5f;
                if (_currentEnergy < cost) return;
                _currentEnergy -= cost;
            }
            else
            {
                // Ammunition weapons stop at zero; nothing in this class refills currentAmmo.
                if (slot.currentAmmo <= 0) return;
                slot.currentAmmo--;
            }

            FireProjectile(slot);
            slot.burstShotsFired++;
        }

        private void FireProjectile(RuntimeSlot slot)
        {
            if (slot.muzzles == null || slot.muzzles.Length == 0) return;

            // The cooldown is set before spawning, so it also applies to server targets, where no
            // projectile is created.
            slot.fireCooldown = slot.EffectiveFireRate;

            // The index is wrapped right after use, so it stays within the array as long as the
            // muzzles array is unchanged.
            Transform muzzle     = slot.muzzles[slot.currentMuzzleIndex];
            if (muzzle == null) muzzle = transform;   // leerer oder zerstörter Mündungspunkt: vom Schiff aus
            slot.currentMuzzleIndex = (slot.currentMuzzleIndex + 1) % slot.muzzles.Length;

            Vector3 spawnPos = muzzle.position;

            // For server-authoritative targets the projectile is skipped, but sound and muzzle
            // flash still play as feedback.
            if (slot.ammo.projectilePrefab != null && !IsServerCombatTarget())
            {
                // It spawns with the muzzle rotation; Initialize then turns it toward the computed
                // direction.
                GameObject go = Instantiate(slot.ammo.projectilePrefab, spawnPos, muzzle.rotation);
                var proj = go.GetComponent<Projectile>();
                if (proj != null)
                {
                    // Free Aim: Richtung vom Mündungspunkt zum Fadenkreuz-Welt-Schnittpunkt
                    // Fallback: vorhergesagte Zielposition
                    Vector3 direction = muzzle.forward;
                    // Direction precedence: free-aim crosshair point, then predicted target
                    // position using the projectile speed, then the muzzle's forward axis.
                    if (_freeAim != null && _freeAim.IsActive)
                        direction = (_freeAim.GetAimWorldPoint(slot.EffectiveRange) - spawnPos).normalized;
                    else if (_targeting?.CurrentTarget != null)
                        direction = (_targeting.GetPredictedTargetPosition(spawnPos, slot.ammo.projectileSpeed) - spawnPos).normalized;
                    // The effective damage already includes any loadout override.
                    proj.Initialize(slot.EffectiveDamage, slot.ammo.projectileSpeed, projectileTargetMask, direction);
                }
            }

            if (slot.ammo.fireSound != null)
            {
                // A throwaway 3D sound source per shot lets overlapping shots play at once at the
                // muzzle position.
                var go = new GameObject("WeaponSound") { transform = { position = spawnPos } };
                var src = go.AddComponent<AudioSource>();
                src.clip         = slot.ammo.fireSound;
                src.volume       = slot.ammo.soundVolume;
                src.pitch        = Random.Range(slot.ammo.pitchRange.x, slot.ammo.pitchRange.y);
                src.spatialBlend = 1f;
                src.Play();
                // Removed once the clip's length has passed.
                Destroy(go, slot.ammo.fireSound.length);
            }

            if (slot.ammo.muzzleFlashPrefab != null)
                Destroy(Instantiate(slot.ammo.muzzleFlashPrefab, spawnPos, muzzle.rotation, muzzle), 0.2f);
        }

        /// <summary>
        /// Uses the same component checks as HandleFireIntent, which keeps the two paths in step.
        /// </summary>
        private bool IsServerCombatTarget()
        {
            var tg = _targeting != null ? _targeting.CurrentTarget : null;
            if (tg == null) return false;
            return tg.GetComponentInParent<Network.RemotePlayerShip>() != null
                || tg.GetComponentInParent<Network.WorldEntityGhost>() != null;
        }

        /// <summary>Fire-Group assigned to a slot (0 if the slot does not exist).</summary>
        public int GetSlotGroup(int i) => i < _slots.Count ? _slots[i].fireGroup : 0;

        /// <summary>Set a slot's fire group and store it in the equipped loadout.</summary>
        public void SetSlotGroup(int i, int group)
        {
            // Group numbers below zero are ignored.
            if (i >= _slots.Count || group < 0) return;
            _slots[i].fireGroup = group;

            // The change is written back to the session loadout, matched by SlotIndex, so a later
            // ApplyLoadout from EquippedWeapons keeps it.
            var list = GameSession.Instance != null ? GameSession.Instance.EquippedWeapons : null;
            if (list != null)
            {
                for (int s = 0; s < list.Count; s++)
                    if (list[s].SlotIndex == _slots[i].slotIndex) { list[s].FireGroup = group; break; }
            }
        }

        /// <summary>Pro-Waffe-Aktivierung.</summary>
        public void SetSlotEnabled(int i, bool value)
        {
            // Enabling is not stored in the session, so ApplyLoadout turns every slot off again.
            if (i >= _slots.Count) return;
            _slots[i].enabled = value;
        }

        // ── UI Accessors ──────────────────────────────────────────────────────
        public int   SlotCount           => _slots.Count;
        /// <summary>
        /// These accessors take a position in _slots, not a mount index, and return neutral
        /// defaults past the end.
        /// </summary>
        public bool  GetSlotEnabled(int i)   => i < _slots.Count && _slots[i].enabled;
        public int   GetSlotAmmo(int i)      => i < _slots.Count ? _slots[i].currentAmmo : 0;
        public int   GetSlotMaxAmmo(int i)   => i < _slots.Count ? (_slots[i].ammo?.maxCapacity ?? 0) : 0;
        public float GetSlotCooldown(int i)  => i < _slots.Count ? _slots[i].fireCooldown : 0f;
        public string GetSlotDisplayName(int i) => i < _slots.Count ? _slots[i].displayName : "";
        public int    GetSlotIndex(int i)    => i < _slots.Count ? _slots[i].slotIndex : -1;
        public string GetSlotWeaponClass(int i) => i < _slots.Count ? _slots[i].weaponClass : "";
        public float CurrentEnergy   => _currentEnergy;
        public float MaxEnergy       => maxEnergy;
        /// <summary>
        /// A fraction from 0 to 1, because regeneration clamps energy at maxEnergy.
        /// </summary>
        public float EnergyPercent   => _currentEnergy / maxEnergy;

        // ── Mount-Positionen ──────────────────────────────────────────────────
        public int MountCount => weaponMounts.Count;

        /// <summary>
        /// Lokale Position (relativ zu shipRoot) eines Mounts = Mittelpunkt seiner Muzzle-Transforms.
        /// </summary>
        public bool TryGetMountLocalPosition(Transform shipRoot, int mountIdx, out Vector3 localPos)
        {
            localPos = Vector3.zero;
            if (shipRoot == null || mountIdx < 0 || mountIdx >= weaponMounts.Count) return false;

            // Averages the non-null muzzles in ship space; muzzles at (-1,0,2) and (1,0,2) give
            // (0,0,2).
            Vector3 sum = Vector3.zero;
            int     n = 0;
            foreach (var m in weaponMounts[mountIdx].muzzles)
            {
                if (m == null) continue;
                sum += shipRoot.InverseTransformPoint(m.position);
                n++;
            }
            // A mount whose muzzles are all null or missing yields false and leaves localPos at
            // zero.
            if (n == 0) return false;
            localPos = sum / n;
            return true;
        }
        // ─────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Returns the position of the first valid muzzle across all weapon mounts.
        /// Returns <paramref name="fallback"/> if no valid muzzle transform is found.
        /// </summary>
        public Vector3 GetFrontMuzzlePosition(Vector3 fallback)
        {
            // Takes the first non-null muzzle in mount order, then muzzle order.
            foreach (var mount in weaponMounts)
                foreach (var m in mount.muzzles)
                    if (m != null) return m.position;
            return fallback;
        }

        /// <summary>A local weapon slot resolved from a loadout entry.</summary>
        private class RuntimeSlot
        {
            /// <summary>
            /// Mutable per-slot state owned by _slots; the loadout fields are set once in
            /// ApplyLoadout, and the timers and counters change every frame.
            /// </summary>
            public AmmunitionData ammo;
            public int    fireGroup;
            public bool    enabled;
            public int     currentAmmo;
            public int     currentMuzzleIndex;
            public float   fireCooldown;
            public int     burstShotsFired;
            public float   burstCooldownTimer;
            /// <summary>
            /// The three override fields are positive only when the loadout supplied a value; 0
            /// means the asset value is used.
            /// </summary>
            public float   overrideDamage;
            public float   overrideRange;
            public float   overrideFireRate;
            /// <summary>
            /// With overrideDamage 0 and an asset damage of 10, EffectiveDamage is 10; with an
            /// override of 25, it is 25.
            /// </summary>
            public float EffectiveDamage   => overrideDamage   > 0f ? overrideDamage   : ammo.damage;
            public float EffectiveRange    => overrideRange    > 0f ? overrideRange    : ammo.maxRange;
            public float EffectiveFireRate => overrideFireRate > 0f ? overrideFireRate : ammo.fireRate;
            public string displayName = "";
            /// <summary>
            /// Holds the mount index from the loadout, which is also the bit position in the
            /// fire-intent mask.
            /// </summary>
            public int     slotIndex = -1;
            public string weaponClass = "";
            /// <summary>
            /// Refers to the mount's own muzzles array, which is shared with weaponMounts.
            /// </summary>
            public Transform[] muzzles = System.Array.Empty<Transform>();
        }

        /// <summary>
        /// Raised at the end of every ApplyLoadout call, whether or not any slot was created.
        /// </summary>
        public event System.Action OnLoadoutApplied;
    }
}
