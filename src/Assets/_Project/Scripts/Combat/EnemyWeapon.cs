/*
 * Fires an enemy's projectiles from one or more weapon slots, each with its own cooldown and
 * muzzle rotation. Start resolves the EnemyAI, takes the target mask from the Player layer when
 * none is set, and warns about slots lacking ammo or a prefab. FireWeapon walks every slot, skips
 * those that are disabled, unarmed or still cooling down, and passes the rest to FireSlot.
 * FireSlot picks a spawn point through ResolveMuzzle, spawns the prefab facing the given direction
 * and initialises its Projectile with damage scaled by the AI config.
 */
using BrasaVia.Enemys;
using UnityEngine;

namespace BrasaVia.Weapons
{
    [RequireComponent(typeof(EnemyAI))]
    public class EnemyWeapon : MonoBehaviour
    {
        [System.Serializable]
        public class WeaponSlot
        {
            [Tooltip("Slot aktiv / deaktiviert")]
            public bool enabled = true;

            [Tooltip("Munitions-Asset aus dem Data-Ordner (enthält Prefab, Schaden, Speed, Sounds usw.)")]
            public AmmunitionData ammo;

            [Tooltip("Feuer-Punkte. Leer = weaponMounts[] aus EnemyAI oder transform.")]
            public Transform[] muzzles = System.Array.Empty<Transform>();

            /// <summary>
            /// Absolute Time.time before which the slot may not fire; for example, fireRate 0.5
            /// fired at t = 3 blocks the slot until t = 3.5.
            /// </summary>
            [System.NonSerialized] public float NextFireTime;
            /// <summary>
            /// Grows by one per shot and is reduced modulo the muzzle count when read, so it never
            /// needs resetting.
            /// </summary>
            [System.NonSerialized] public int   MuzzleIndex;
        }

        [Header("Waffen-Slots")]
        [SerializeField] private WeaponSlot[] slots = { new WeaponSlot() };

        [Header("Target-Layer")]
        [Tooltip("Layer den Projektile treffen sollen. Leer = automatisch 'Player'-Layer.")]
        [SerializeField] private LayerMask playerTargetMask;

        private EnemyAI _ai;

        private void Start()
        {
            _ai = GetComponent<EnemyAI>();

            // Fallback: mask automatisch aus dem "Player"-Layer ableiten
            if (playerTargetMask.value == 0)
            {
                playerTargetMask = LayerMask.GetMask("Player");
                if (playerTargetMask.value == 0)
                    Debug.LogWarning("[EnemyWeapon] Layer 'Player' nicht gefunden – playerTargetMask ist leer!");
            }

            // Validierung pro Slot
            for (int i = 0; i < slots.Length; i++)
            {
                if (slots[i].ammo == null)
                    Debug.LogWarning($"[EnemyWeapon] {gameObject.name} Slot[{i}]: keine AmmunitionData zugewiesen!");
                else if (slots[i].ammo?.projectilePrefab == null)
                    Debug.LogWarning($"[EnemyWeapon] {gameObject.name} Slot[{i}]: AmmunitionData '{slots[i].ammo?.name}' hat kein projectilePrefab!");
            }

            Debug.Log($"[EnemyWeapon] {gameObject.name}: {EnabledSlotCount()} aktive Waffen-Slots bereit.");
        }

        private void FireWeapon(Vector3 direction)
        {
            float scale = _ai?.config?.damageModifier ?? 1f;
            foreach (var slot in slots)
            {
                if (!slot.enabled || slot.ammo == null || slot.ammo.projectilePrefab == null) continue;
                // A fireRate of zero or less turns the gate off, so the slot fires on every call.
                if (slot.ammo.fireRate > 0f && Time.time < slot.NextFireTime)                  continue;

                // The next time is set before spawning, so a prefab lacking a Projectile component
                // still uses up the cooldown.
                slot.NextFireTime = Time.time + slot.ammo.fireRate;
                FireSlot(slot, direction, scale);
            }
        }

        private void FireSlot(WeaponSlot slot, Vector3 direction, float damageScale)
        {
            Transform muzzle    = ResolveMuzzle(slot);
            float     finalDamage = slot.ammo.damage * damageScale;

            GameObject go  = Instantiate(slot.ammo.projectilePrefab, muzzle.position,
                                         Quaternion.LookRotation(direction));
            var        proj = go.GetComponent<Projectile>();

            if (proj != null)
                proj.Initialize(finalDamage, slot.ammo.projectileSpeed, playerTargetMask, direction);
            else
                Debug.LogWarning($"[EnemyWeapon] AmmunitionData '{slot.ammo.name}': projectilePrefab hat keine Projectile-Komponente!");
        }

        /// <summary>
        /// Chooses the spawn point by precedence: the slot's own muzzles in turn, otherwise an
        /// EnemyAI weapon mount chosen by the slot's position in the array, otherwise this
        /// transform.
        /// </summary>
        private Transform ResolveMuzzle(WeaponSlot slot)
        {
            if (slot.muzzles.Length > 0)
            {
                // With three muzzles and MuzzleIndex 4, 4 % 3 picks muzzle 1.
                Transform t = slot.muzzles[slot.MuzzleIndex % slot.muzzles.Length];
                slot.MuzzleIndex++;
                return t != null ? t : transform;   // leerer oder zerstörter Mündungspunkt: vom Schiff aus
            }

            var mounts = _ai?.weaponMounts;
            if (mounts != null && mounts.Length > 0)
            {
                int idx = System.Array.IndexOf(slots, slot);
                // The slot at array index 3 with two mounts uses mount 3 % 2 = 1.
                return mounts[idx % mounts.Length];
            }

            return transform;
        }

        /// <summary>
        /// Counts only the enabled flag, so slots without ammo or a prefab are included.
        /// </summary>
        public int EnabledSlotCount()
        {
            int n = 0;
            foreach (var s in slots)
                if (s.enabled) n++;
            return n;
        }
    }
}
