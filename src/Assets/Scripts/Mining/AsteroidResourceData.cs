using UnityEngine;

namespace BrasaVia.Mining
{
    /// <summary>
    /// ScriptableObject für Ressourcen-Daten eines Asteroiden-Typs.
    ///
    /// Erstellen: Right-Click → Create → BrasaVia → Asteroid Resource Data
    ///
    /// Im Inspector zuweisen:
    /// - resourceType    → Ressourcentyp (Empty/Tylium/Titanium/Tylonite/VoidCrystal/QuestItem)
    /// - resourceAmount  → Vorhandene Ressourcenmenge
    /// - dropTable       → Drop-Prefabs je Ressourcentyp
    /// - dropChance      → Drop-Wahrscheinlichkeit (0-1)
    /// - flashDuration   → Dauer des Scan-Farbflash
    /// </summary>
    [CreateAssetMenu(fileName = "AsteroidResourceData", menuName = "BrasaVia/Asteroid Resource Data")]
    public class AsteroidResourceData : ScriptableObject
    {
        [Header("Ressource")]
        [Tooltip("Ressourcentyp des Asteroiden")]
        public AsteroidResourceType resourceType;

        [Tooltip("Menge der enthaltenen Ressource")]
        [Min(0f)]
        public float resourceAmount = 50f;

        [Header("Drop")]
        [Tooltip("Prefabs je Ressourcentyp")]
        public ResourceDrop[] dropTable = new ResourceDrop[]
        {
            new ResourceDrop { resourceType = AsteroidResourceType.Tylium },
            new ResourceDrop { resourceType = AsteroidResourceType.Titanium },
            new ResourceDrop { resourceType = AsteroidResourceType.Tylonite },
            new ResourceDrop { resourceType = AsteroidResourceType.VoidCrystal },
            new ResourceDrop { resourceType = AsteroidResourceType.QuestItem }
        };

        [Tooltip("Wahrscheinlichkeit dass das Item droppt (0 = nie, 1 = immer)")]
        [Range(0f, 1f)]
        public float dropChance = 1f;

        [Header("Visuals")]
        [Tooltip("Dauer des Farbflash nach dem Scan (Sekunden)")]
        public float flashDuration = 6f;

        /// <summary>
        /// Gibt die Scan-Farbe basierend auf resourceType zurück.
        /// Empty → rot, Tylium → gelb, Titanium → lila, Tylonite → blau.
        /// </summary>
        public Color GetScanColor()
        {
            // Types not listed here fall back to gray.
            return resourceType switch
            {
                AsteroidResourceType.Empty => Color.red,
                AsteroidResourceType.Tylium => Color.yellow,
                AsteroidResourceType.Titanium => new Color(0.6f, 0f, 1f),  // purple
                AsteroidResourceType.Tylonite => Color.blue,
                AsteroidResourceType.VoidCrystal => new Color(0f, 1f, 0.8f), // cyan
                AsteroidResourceType.QuestItem => new Color(0f, 1f, 0.5f),   // green
                _ => Color.gray
            };
        }

        /// <summary>
        /// Gibt den Namen der Ressource zurück (für UI/Debug).
        /// </summary>
        public string GetResourceName()
        {
            return resourceType switch
            {
                AsteroidResourceType.Empty => "Leer",
                AsteroidResourceType.Tylium => "Tylium",
                AsteroidResourceType.Titanium => "Titanium",
                AsteroidResourceType.Tylonite => "Tylonite",
                AsteroidResourceType.VoidCrystal => "Void-Kristall",
                AsteroidResourceType.QuestItem => "Quest-Item",
                _ => "Unbekannt"
            };
        }

        /// <summary>
        /// Wählt einen Drop aus der dropTable und gibt das Prefab zurück.
        /// Gibt null wenn kein Drop erwünscht.
        /// </summary>
        public GameObject GetDrop()
        {
            // Kein Drop für leere Asteroiden
            if (resourceType == AsteroidResourceType.Empty)
            {
                // Checked before the roll, so no random value is drawn for empty asteroids.
                Debug.Log($"[AsteroidResourceData] {name}: Kein Drop - Type ist Empty");
                return null;
            }

            // Prüfe Drop-Chance
            float roll = Random.value;
            // Random.value lies in 0..1 inclusive, so dropChance 1 always drops and 0 drops only
            // on an exact 0 roll; dropChance 0.3 drops on about 30% of rolls.
            if (roll > dropChance)
            {
                Debug.Log($"[AsteroidResourceData] {name}: Kein Drop - DropChance ({dropChance:P0}) nicht erreicht (roll: {roll:F2})");
                return null;
            }

            // Prüfe ob dropTable konfiguriert ist
            if (dropTable == null || dropTable.Length == 0)
            {
                Debug.LogError($"[AsteroidResourceData] {name}: dropTable ist LEER! Kein Drop möglich.");
                return null;
            }

            // Finde Prefab für den erwarteten Ressourcentyp
            foreach (var drop in dropTable)
            {
                // The first entry with a matching type decides; later duplicates are never
                // reached, even when the first one has no prefab.
                if (drop.resourceType == resourceType)
                {
                    if (drop.prefab == null)
                    {
                        Debug.LogError($"[AsteroidResourceData] {name}: Drop-Prefab für {resourceType} ist NULL! Prüfe Inspector.");
                        return null;
                    }

                    Debug.Log($"[AsteroidResourceData] {name}: ✅ Drop spawnen: {drop.prefab.name} ({resourceType})");
                    return drop.prefab;
                }
            }

            // Kein Drop-Prefab gefunden
            Debug.LogError($"[AsteroidResourceData] {name}: ResourceType {resourceType} NICHT in dropTable gefunden! Prüfe Inspector.");
            // Also reached when the table only holds entries for other types.
            return null;
        }
    }
}
