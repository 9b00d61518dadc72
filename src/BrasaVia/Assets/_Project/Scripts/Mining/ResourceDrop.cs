using UnityEngine;

namespace BrasaVia.Mining {
    /// <summary>
    /// Mapping von Ressourcentyp → Prefab.
    /// Im Inspector: Jeden AsteroidResourceType ein Prefab zuordnen.
    /// z.B. Void-Kristall → VoidCrystalPickup, Tylium → TyliumOreLoot, etc.
    /// </summary>
    [System.Serializable]
    public class ResourceDrop {
        /// <summary>
        /// A plain serializable pair edited in the Inspector; it holds no logic of its own.
        /// </summary>
        public AsteroidResourceType resourceType;

        [Tooltip("Prefab das für diesen Typ gespawnt wird (z.B. FuelPickup, QuestItem, Erz-Collectible)")]
        public GameObject prefab;
    }
}
