/*
 * ScriptableObject asset, created from the BrasaVia/Graphics Preset menu, that bundles one named
 * set of graphics choices as indices into fixed option lists, plus a vsync flag.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.Rendering.PostProcessing;

namespace BrasaVia.Settings
{
    [CreateAssetMenu(fileName = "GraphicsPreset", menuName = "BrasaVia/Graphics Preset")]
    public class GraphicsPreset : ScriptableObject
    {
    [Header("Preset Info")]
    [Tooltip("Anzeigename im Settings-Panel (z.B. 'Niedrig', 'Mittel', 'Hoch', 'Ultra')")]
    public string presetName = "Medium";

    [Tooltip("Unity Quality-Level Index (0=VeryLow … 5=Ultra — muss zu Project Settings→Quality passen)")]
    [Range(0, 5)]
    public int unityQualityLevel = 2;

    [Tooltip("Anti-Aliasing Index: 0=Low 1=Medium 2=High 3=Ultra (muss mit AA-Dropdown übereinstimmen)")]
    [Range(0, 3)]
    public int antiAliasingIndex = 2;

    [Header("Qualitätsstufen (Index: 0=Niedrig 1=Mittel 2=Hoch 3=Ultra)")]
    [Range(0, 3)] public int shadowQualityIndex  = 2;
    [Range(0, 3)] public int textureQualityIndex = 2;

    [Header("Grafik-Optionen")]
    [Tooltip("Vertikale Synchronisation")]
    public bool vsync = false;

    [Header("Frame Rate")]
    [Tooltip("0=30fps, 1=60fps, 2=120fps, 3=Unbegrenzt")]
    [Range(0, 3)] public int targetFpsIndex = 1;
    }
}
