using UnityEngine;
using BrasaVia.Core;

namespace BrasaVia.Mining
{
    /// <summary>
    /// Unterstützt Naming Convention UND Fallback-Tabelle!
    /// 
    /// AUTO-LOAD: Lädt Drop-Prefabs automatisch aus Resources-Ordner basierend auf Naming Convention:
    /// - Resources/Drops/tylium_drop.prefab
    /// - Resources/Drops/titanium_drop.prefab
    /// - Resources/Drops/tylonite_drop.prefab
    /// - Resources/Drops/voidcrystal_drop.prefab
    /// - Resources/Drops/questitem_drop.prefab
    ///
    /// FALLBACK: Falls Resources-Ordner nicht existiert, nutzt manuelle Tabelle!
    ///
    /// SETUP OPTION A (Empfohlen): Ordnerstruktur + Naming
    /// 1. Erstelle Ordner: Assets/Resources/Drops/
    /// 2. Speichere Prefabs mit korrekten Namen im Ordner
    /// 3. DropManager lädt automatisch!
    ///
    /// SETUP OPTION B (Fallback): Manuelle Tabelle
    /// 1. Wähle den DropManager im Inspector
    /// 2. Weise je Ressourcentyp ein Prefab in dropPrefabs zu
    /// </summary>
    public class DropManager : MonoBehaviour
    {
        // ── Singleton ──
        public static DropManager Instance { get; private set; }

        /// <summary>
        /// The first instance survives scene loads; any later one destroys its whole GameObject,
        /// including other components on it.
        /// </summary>
        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            // Unity only keeps root GameObjects across scene loads, so this object must sit at the
            // scene root.
            DontDestroyOnLoad(gameObject);
        }

        [Header("Drop-Prefabs (Fallback wenn Resources-Ordner fehlt)")]
        [Tooltip("Fallback-Tabelle: nur nötig wenn Naming Convention nicht funktioniert")]
        public DropEntry[] dropPrefabs = new DropEntry[]
        {
            new DropEntry { resourceType = AsteroidResourceType.Tylium },
            new DropEntry { resourceType = AsteroidResourceType.Titanium },
            new DropEntry { resourceType = AsteroidResourceType.Tylonite },
            new DropEntry { resourceType = AsteroidResourceType.VoidCrystal },
            new DropEntry { resourceType = AsteroidResourceType.QuestItem }
        };

        /// <summary>
        /// Lädt Drop-Prefab basierend auf ResourceType.
        /// Priorität: Naming Convention > Fallback-Tabelle
        ///
        /// Naming Convention:
        /// - Tylium → Resources/Drops/tylium_drop.prefab
        /// - Titanium → Resources/Drops/titanium_drop.prefab
        /// - Tylonite → Resources/Drops/tylonite_drop.prefab
        /// - VoidCrystal → Resources/Drops/voidcrystal_drop.prefab
        /// - QuestItem → Resources/Drops/questitem_drop.prefab
        /// </summary>
        public GameObject GetDropPrefab(AsteroidResourceType resourceType)
        {
            if (resourceType == AsteroidResourceType.Empty)
                return null;

            // ✅ Naming Convention: Lade aus Resources/Drops/ basierend auf Namen
            string prefabName = "Drops/" + resourceType.ToString().ToLower() + "_drop";
            GameObject prefab = Resources.Load<GameObject>(prefabName);

            // A prefab found in Resources always wins, so a table entry for the same type is then
            // ignored.
            if (prefab != null)
            {
                Debug.Log($"[DropManager] ✅ Drop gefunden via Naming: {prefabName}");
                return prefab;
            }

            // Fallback: Nutze manuelle Tabelle
            foreach (DropEntry entry in dropPrefabs)
            {
                // Null prefabs are skipped, so a later duplicate entry with a prefab can still
                // match.
                if (entry.resourceType == resourceType && entry.prefab != null)
                {
                    Debug.Log($"[DropManager] ✅ Drop gefunden via Fallback: {entry.prefab.name}");
                    return entry.prefab;
                }
            }

            Debug.LogError($"[DropManager] ❌ Kein Drop-Prefab für {resourceType}! " +
                           $"Erwarteter Pfad: Resources/{prefabName}.prefab");
            return null;
        }

        /// <summary>
        /// Lädt Drop-Prefab basierend auf ResourceType als String.
        /// Alternative Methode für String-basierte Aufrufe.
        /// </summary>
        public GameObject GetDropPrefab(string resourceTypeString)
        {
            // Case-insensitive, so "tylium" works; numeric strings also parse, including numbers
            // with no named member.
            if (System.Enum.TryParse(resourceTypeString, true, out AsteroidResourceType resourceType))
            {
                return GetDropPrefab(resourceType);
            }

            Debug.LogError($"[DropManager] Ungültiger ResourceType: {resourceTypeString}");
            return null;
        }

        /// <summary>
        /// Spawnt einen Drop an einer bestimmten Position mit Menge.
        /// </summary>
        public GameObject SpawnDrop(AsteroidResourceType resourceType, float amount, Vector3 position)
        {
            // Nothing is instantiated without a prefab; GetDropPrefab has already logged why,
            // except for Empty, which returns null silently.
            GameObject prefab = GetDropPrefab(resourceType);
            if (prefab == null)
            {
                return null;
            }

            // Spawned with identity rotation; the caller gets the new instance.
            GameObject drop = Object.Instantiate(prefab, position, Quaternion.identity);

            // Konfiguriere Drop-Menge
            ConfigureDropAmount(drop, resourceType, amount);

            return drop;
        }

        /// <summary>
        /// Spawnt einen Drop mit String-basiertem Resource-Type.
        /// </summary>
        public GameObject SpawnDrop(string resourceTypeString, float amount, Vector3 position)
        {
            if (System.Enum.TryParse(resourceTypeString, true, out AsteroidResourceType resourceType))
            {
                return SpawnDrop(resourceType, amount, position);
            }

            // Unlike GetDropPrefab(string), an unparsable name returns null without logging.
            return null;
        }

        /// <summary>
        /// Setzt die Drop-Menge je nach Resource-Type.
        /// </summary>
        private void ConfigureDropAmount(GameObject drop, AsteroidResourceType resourceType, float amount)
        {
            // Versuche ResourcePickup zu setzen (Haupt-Script)
            ResourcePickup pickup = drop.GetComponent<ResourcePickup>();
            // ResourcePickup takes precedence: its type is overwritten to match the request, and
            // the legacy components below are then left untouched.
            if (pickup != null)
            {
                pickup.resourceType = resourceType;
                pickup.amount = amount;
                Debug.Log($"[DropManager] ✅ Drop konfiguriert: {resourceType} x{amount:F0}");
                return;
            }

            // Legacy-Kompatibilität (alte Pickup-Scripts)
            switch (resourceType)
            {
                case AsteroidResourceType.Tylium:
                    TyliumPickup tylium = drop.GetComponent<TyliumPickup>();
                    if (tylium != null) tylium.tyliumAmount = amount;
                    break;

                case AsteroidResourceType.Titanium:
                    TitaniumPickup titanium = drop.GetComponent<TitaniumPickup>();
                    if (titanium != null) titanium.titaniumAmount = amount;
                    break;

                case AsteroidResourceType.Tylonite:
                    TylonitePickup tylonite = drop.GetComponent<TylonitePickup>();
                    if (tylonite != null) tylonite.tyloniteAmount = amount;
                    break;

                case AsteroidResourceType.VoidCrystal:
                    VoidCrystalPickup crystal = drop.GetComponent<VoidCrystalPickup>();
                    if (crystal != null) crystal.crystalAmount = amount;
                    break;

                case AsteroidResourceType.QuestItem:
                    QuestItemPickup questItem = drop.GetComponent<QuestItemPickup>();
                    // Truncated, with at least one item: 2.7 gives 2, 0.4 gives 1.
                    if (questItem != null) questItem.itemCount = Mathf.Max(1, (int)amount);
                    break;
            }
        }
    }

    /// <summary>
    /// Fallback-Eintrag: Zuordnung ResourceType → Drop-Prefab.
    /// </summary>
    [System.Serializable]
    public class DropEntry
    {
        public AsteroidResourceType resourceType;
        public GameObject prefab;
    }
}
