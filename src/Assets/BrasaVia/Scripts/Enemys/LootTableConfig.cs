/*
 * Inspector-edited loot table of credit and experience rewards plus item drops that are rolled
 * independently. Both roll methods only read the asset's fields and return new random results on
 * every call.
 */
using UnityEngine;

namespace BrasaVia.Enemys
{
    /// <summary>
    /// LootTableConfig – ScriptableObject für Enemy-Droppopools.
    ///
    /// Anlegen: Rechtsklick im Project → Create → BrasaVia → Loot Table Config
    /// </summary>
    [CreateAssetMenu(fileName = "NewLootTable", menuName = "BrasaVia/Loot Table Config", order = 11)]
    public class LootTableConfig : ScriptableObject
    {
        [Header("Belohnungen")]
        [Tooltip("Credits die der Spieler erhält (Zufallswert zwischen Min und Max)")]
        public int creditRewardMin = 10;
        public int creditRewardMax = 50;

        [Tooltip("XP-Punkte die gutgeschrieben werden")]
        public int xpReward = 25;

        [Header("Item Drops")]
        [Tooltip("Liste der möglichen Item-Drops")]
        public LootEntry[] entries = System.Array.Empty<LootEntry>();

        /// <summary>
        /// Integer Random.Range excludes its upper bound, hence the +1: with 10 and 50 the result
        /// is anything from 10 to 50 inclusive.
        /// </summary>
        public int RollCredits() => Random.Range(creditRewardMin, creditRewardMax + 1);

        public System.Collections.Generic.List<LootDrop> RollDrops()
        {
            var result = new System.Collections.Generic.List<LootDrop>();
            foreach (var entry in entries)
            {
                // Each entry rolls on its own, so any number of items, including none, can drop; a
                // chance of 0.1 succeeds about once in ten calls, and 1 always succeeds.
                if (Random.value <= entry.dropChance)
                {
                    // Quantity uses the same inclusive range: a minimum of 1 and a maximum of 3
                    // give 1, 2 or 3.
                    result.Add(new LootDrop
                    {
                        itemId   = entry.itemId,
                        quantity = Random.Range(entry.minQuantity, entry.maxQuantity + 1)
                    });
                }
            }
            return result;
        }
    }

    [System.Serializable]
    public class LootEntry
    {
        [Tooltip("Item-ID aus der Datenbank (z.B. Mineral-ID oder Waffen-ID)")]
        public int itemId;

        [Range(0f, 1f), Tooltip("Drop-Wahrscheinlichkeit 0.0–1.0 (0.1 = 10%)")]
        public float dropChance = 0.1f;

        [Min(1), Tooltip("Minimale Drop-Menge")]
        public int minQuantity = 1;

        [Min(1), Tooltip("Maximale Drop-Menge")]
        public int maxQuantity = 1;

        [Tooltip("Beschreibung für den Editor (hat keinen Einfluss im Spiel)")]
        public string editorNote = "";
    }

    public class LootDrop
    {
        public int itemId;
        public int quantity;
    }
}
