/*
 * Describes one weapon and its ammunition as an asset used by both player and enemy weapons:
 * damage, cadence, range, aiming cone, burst rhythm, projectile prefab and speed, plus sound and
 * visual effects.
 */
using UnityEngine;

namespace BrasaVia.Weapons
{
    [CreateAssetMenu(fileName = "Ammo_", menuName = "BrasaVia/Ammunition")]
    public class AmmunitionData : ScriptableObject
    {
        [Header("Basis")]
        [Tooltip("Name exakt wie in weapon_types.name (DB) — z.B. 'autocannon_mk1'")]
        public string dbName = "";

        public string displayName = "Standard Ammo";

        public Sprite icon;

        [Header("Typ")]
        public AmmunitionType type;

        [Header("Munition")]
        [Tooltip("Max. Munition im Lager (0 = unendlich bei Energie)")]
        public int  maxCapacity = 100;

        [Tooltip("Startmenge")]
        public int  startAmount = 100;

        [Header("Waffen-Stats")]
        public float damage             = 10f;
        /// <summary>
        /// Seconds between shots, used directly as the cooldown: 0.1 allows at most ten shots per
        /// second.
        /// </summary>
        public float fireRate           = 0.1f;
        public float maxRange           = 500f;
        public float maxFireAngle       = 30f;

        [Header("Burst-Fire")]
        [Tooltip("Anzahl Schüsse pro Burst (0 = Dauerfeuer)")]
        public int   burstCount         = 10;
        [Tooltip("Pause nach Burst in Sekunden")]
        public float burstCooldown      = 2f;

        [Header("Projektil")]
        public GameObject projectilePrefab;
        /// <summary>
        /// WeaponSystem also uses this speed to lead a moving target.
        /// </summary>
        public float      projectileSpeed = 80f;

        [Header("Effekte")]
        public AudioClip  fireSound;
        public GameObject muzzleFlashPrefab;

        [Header("Server-Combat VFX (CombatVfxManager, Lookup über dbName)")]
        [Tooltip("Einschlag am Ziel (leer = Fallback-Prefab des CombatVfxManager)")]
        public GameObject impactPrefab;
        [Tooltip("Tracer pro Server-Schuss/DamageEvent (0 = Default des CombatVfxManager; Rakete/Torpedo: 1)")]
        public int salvoCount;

        [Range(0f, 1f)]
        public float soundVolume = 0.5f;

        [Tooltip("Zufällige Pitch-Variation für mehr Abwechslung")]
        public Vector2 pitchRange = new Vector2(0.95f, 1.05f);
    }
}
