using UnityEngine;
using System.Collections.Generic;
using System.Linq;

namespace BrasaVia.Data
{
    /// <summary>
    /// Datenbank für alle Schiffs-Prefabs.
    /// Verknüpft ship_type.id mit Unity-Prefab.
    /// </summary>
    [CreateAssetMenu(fileName = "ShipDatabase", menuName = "BrasaVia/Ship Database")]
    public class ShipDatabase : ScriptableObject
    {
        [Header("Ship Prefabs")]
        [Tooltip("Alle verfügbaren Schiffe mit ID-Zuordnung")]
        public List<ShipEntry> ships = new List<ShipEntry>();

        [Header("Fallback")]
        [Tooltip("Standard-Schiff falls keine ID gefunden wird")]
        public GameObject defaultShipPrefab;

        // Cache für schnelle Lookups
        private Dictionary<int, GameObject> _shipLookup;
        private Dictionary<string, GameObject> _shipClassLookup; // Nach Klassenname

        /// <summary>
        /// Holt ein Schiff anhand der ship_type ID (aus DB: ship_types.id).
        /// </summary>
        public GameObject GetShipById(int shipId)
        {
            BuildLookup();
            // An unknown ID returns null, not defaultShipPrefab. Applying the fallback is up to
            // the caller.
            return _shipLookup.TryGetValue(shipId, out var prefab) ? prefab : null;
        }

        /// <summary>
        /// Holt ein Schiff anhand des Klassennamens (z.B. "Fighter", "Frigate").
        /// </summary>
        public GameObject GetShipByClass(string shipClass)
        {
            BuildLookup();
            // Uses the default string comparer, so class names are case-sensitive.
            return _shipClassLookup.TryGetValue(shipClass, out var prefab) ? prefab : null;
        }

        /// <summary>
        /// Baut Dictionary für schnelle Lookups.
        /// </summary>
        private void BuildLookup()
        {
            // Built lazily once and never rebuilt, so changes to ships after the first lookup are
            // not seen. _shipLookup guards both dictionaries because they are always built
            // together.
            if (_shipLookup != null) return;

            _shipLookup = new Dictionary<int, GameObject>(ships.Count);
            _shipClassLookup = new Dictionary<string, GameObject>(ships.Count);

            foreach (var entry in ships)
            {
                // Entries without a prefab are left out of both lookups.
                if (entry.prefab == null) continue;
                
                // IDs of zero or below count as unset, and such entries can only be found by
                // class.
                if (entry.shipId > 0)
                    _shipLookup[entry.shipId] = entry.prefab;
                
                // With duplicate IDs or class names, the later entry in the list wins.
                if (!string.IsNullOrEmpty(entry.shipClass))
                    _shipClassLookup[entry.shipClass] = entry.prefab;
            }
        }
    }

    /// <summary>
    /// Eintrag für ein Schiff in der Datenbank.
    /// </summary>
    [System.Serializable]
    public class ShipEntry
    {
        [Tooltip("Ship Type ID aus der Datenbank (ship_types.id)")]
        public int shipId;

        [Tooltip("Das Unity-Prefab für dieses Schiff")]
        public GameObject prefab;

        [Tooltip("Schiffs-Klasse (z.B. 'Fighter', 'Frigate', 'Corvette')")]
        public string shipClass = "";

        [Tooltip("Display-Name für UI (z.B. 'Light Fighter Mk II')")]
        public string displayName = "";
    }
}
