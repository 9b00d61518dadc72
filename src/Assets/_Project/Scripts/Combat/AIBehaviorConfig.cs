/*
 * Holds one enemy type's tuning as an editable asset: perception radii, personality and movement
 * style, fleeing and help-calling, combat multipliers, patrol settings and an optional loot table.
 * The class only stores values; among these files only EnemyWeapon reads from such a config,
 * taking a damageModifier through its EnemyAI.
 */
using UnityEngine;

namespace BrasaVia.Enemys
{
    /// <summary>
    /// The order value places this entry among the other BrasaVia entries in the Create menu.
    /// </summary>
    [CreateAssetMenu(fileName = "NewAIBehavior", menuName = "BrasaVia/AI Behavior Config", order = 10)]
    public class AIBehaviorConfig : ScriptableObject
    {
        // ────────────────────────────────────────────
        //  IDENTIFIKATION
        // ────────────────────────────────────────────

        [Header("Identifikation")]
        [Tooltip("Anzeigename für Editor und Debug-Logs")]
        public string displayName = "Unknown Enemy";

        [Tooltip("Feind-Typ für XP/Loot-Kalkulationen")]
        public EnemyTier tier = EnemyTier.Normal;

        // ────────────────────────────────────────────
        //  WAHRNEHMUNG
        // ────────────────────────────────────────────

        [Header("Wahrnehmung")]
        [Tooltip("Radius in dem der Spieler erkannt wird")]
        public float detectionRange = 300f;

        /// <summary>
        /// With the defaults the radii nest as attackRange 150 &lt; detectionRange 300 &lt;
        /// chaseAbandonRange 600, which keeps the ordering the tooltip asks for.
        /// </summary>
        [Tooltip("Radius bis zu dem der Feind angreift (muss ≤ detectionRange)")]
        public float attackRange = 150f;

        [Tooltip("Radius bis zu dem der Feind verfolgt bevor er aufgibt")]
        public float chaseAbandonRange = 600f;

        [Tooltip("Radius für Hilferuf (nur wenn callsForHelp=true)")]
        public float helpCallRadius = 400f;

        // ────────────────────────────────────────────
        //  PERSÖNLICHKEIT
        // ────────────────────────────────────────────

        [Header("Persönlichkeit")]
        public AIPersonality personality;
        public MovementStyle movementStyle;

        /// <summary>
        /// Range only limits the Inspector slider; values assigned from code are not clamped to
        /// 0–1.
        /// </summary>
        [Tooltip("HP-Prozent (0–1) ab dem der Feind flieht (0 = flieht nie)")]
        [Range(0f, 1f)]
        public float fleeAtHpPercent;

        [Tooltip("Ruft Verstärkung wenn angegriffen (callsForHelp=true)")]
        public bool callsForHelp;

        // ────────────────────────────────────────────
        //  KAMPF
        // ────────────────────────────────────────────

        [Header("Kampf")]
        [Tooltip("Feuerrate-Multiplikator (1.0 = normal, 2.0 = doppelt so schnell)")]
        public float fireRateModifier = 1f;

        /// <summary>
        /// EnemyWeapon multiplies each slot's ammo damage by this value, so 10 damage at 1.5
        /// becomes 15; with no config present it uses 1.
        /// </summary>
        [Tooltip("Schaden-Multiplikator")]
        public float damageModifier = 1f;

        [Tooltip("Bewegungsgeschwindigkeit-Multiplikator")]
        public float speedModifier = 1f;

        // ────────────────────────────────────────────
        //  PATROUILLE
        // ────────────────────────────────────────────

        [Header("Patrouille")]
        [Tooltip("Radius um den Spawn-Punkt für Patrouillen-Wegpunkte")]
        public float patrolRadius = 200f;

        [Tooltip("Wartezeit (Sekunden) an jedem Wegpunkt")]
        public float patrolWaitTime = 2f;

        // ────────────────────────────────────────────
        //  LOOT
        // ────────────────────────────────────────────

        [Header("Loot")]
        [Tooltip("Loot-Tabelle nach dem Tod (optional)")]
        public LootTableConfig lootTable;
    }
}
