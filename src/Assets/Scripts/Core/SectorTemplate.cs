/*
 * Editor asset, created from the Create menu, that describes one sector: its key and name, whether
 * it has its own scene, a list of objects to spawn with position, Y rotation and scale, and
 * optional environment values. It holds data only and has no behaviour of its own.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrasaVia.Core
{
    /// <summary>
    /// Sektor-Vorlage für den SectorLoader, wenn das Backend nicht erreichbar ist
    /// (oder für Sektoren mit eigener Szene).
    /// </summary>
    [CreateAssetMenu(fileName = "SectorTemplate", menuName = "BrasaVia/Sector Template")]
    public class SectorTemplate : ScriptableObject
    {
        [Serializable]
        public class SpawnEntry
        {
            public GameObject prefab;
            public string objectKey;
            public string objectType;
            public Vector3 position;
            public float rotationY;
            /// <summary>
            /// New entries start at scale 1 rather than 0.
            /// </summary>
            public float scale = 1f;
        }

        [Header("Sektor")]
        public string sectorKey;
        public string displayName;
        public bool isHomeSector;

        [Header("Szene")]
        public bool hasCustomScene;
        public string customSceneName;
        [Tooltip("Objekte der eigenen Szene zusätzlich aus dem Backend laden")]
        public bool hybridBackendSpawn;

        [Header("Objekte")]
        public List<SpawnEntry> spawnObjects = new List<SpawnEntry>();

        [Header("Umgebung")]
        public bool overrideEnvironment;
        public Material skyboxMaterial;
        /// <summary>
        /// A new asset starts with a black ambient colour.
        /// </summary>
        public Color ambientColor = Color.black;
        public Vector3 sunRotation;
        public UnityEngine.Rendering.VolumeProfile customVolumeProfile;
    }
}
