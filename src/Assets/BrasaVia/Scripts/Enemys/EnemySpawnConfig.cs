/*
 * Defines editor-created assets describing, per sector, a cap on simultaneously active enemies and
 * a list of enemy groups to place. Each group pairs a ship prefab with an AIBehaviorConfig
 * profile, a count, a spawn centre and radius, respawn timing and activation conditions. The types
 * hold data only and contain no behaviour of their own.
 */
using System;
using UnityEngine;

namespace BrasaVia.Enemys
{
    // =========================================================
    // ENEMY_SPAWN_GROUPS TABELLE
    // =========================================================

    [CreateAssetMenu(fileName = "NewEnemySpawnConfig", menuName = "BrasaVia/Enemy Spawn Config", order = 12)]
    public class EnemySpawnConfig : ScriptableObject
    {
        [Header("Sektor")]
        [Tooltip("Sektor-Key aus der DB (z.B. 'alpha-prime', 'asteroid-field')")]
        public string sectorKey = "";

        [Tooltip("Maximale gleichzeitig aktive Feinde in diesem Sektor")]
        public int maxActiveEnemies = 20;

        [Tooltip("Feinde nur spawnen wenn Spieler im Sektor ist")]
        public bool spawnOnlyWithPlayers = true;

        [Header("Spawn Gruppen")]
        [Tooltip("Jede Gruppe definiert eine Art von Feinden an einem bestimmten Ort")]
        public SpawnGroup[] spawnGroups = Array.Empty<SpawnGroup>();
    }

    /// <summary>
    /// Serializable, so each group is edited inline in the asset's array and saved with the asset.
    /// </summary>
    [Serializable]
    public class SpawnGroup
    {
        [Header("Identifikation")]
        [Tooltip("Name dieser Gruppe (nur für Editor-Übersicht)")]
        public string groupName = "Spawn Group";

        [Header("Feind")]
        [Tooltip("Schiffs-Prefab des Feindes")]
        public GameObject enemyPrefab;

        [Header("Verhalten")]
        [Tooltip("KI-Verhaltensprofil (aus AIBehaviorConfig-Asset)")]
        public AIBehaviorConfig behavior;

        /// <summary>
        /// The Min attribute keeps Inspector input at 1 or more; values set from code are not
        /// limited by it.
        /// </summary>
        [Tooltip("Anzahl der Feinde in dieser Gruppe")]
        [Min(1)]
        public int count = 3;

        [Header("Position")]
        [Tooltip("Mittelpunkt der Spawn-Zone (Weltkoordinaten)")]
        public Vector3 spawnCenter = Vector3.zero;

        [Tooltip("Radius um das Zentrum in dem Feinde zufällig gespawnt werden")]
        public float spawnRadius = 100f;

        [Header("Respawn")]
        [Tooltip("Sekunden bis ein getöteter Feind wieder spawnt (0 = kein Respawn)")]
        public float respawnDelay = 120f;

        [Tooltip("Respawn deaktivieren (einmalige Begegnung)")]
        public bool noRespawn = false;

        [Header("Aktivierung")]
        [Tooltip("Gruppe ist beim Sektoreintritt direkt aktiv")]
        public bool activeOnStart = true;

        [Tooltip("Mindest-Distanz zum Spieler damit die Gruppe spawnt (0 = immer)")]
        public float minDistanceToPlayer = 0f;
    }
}
