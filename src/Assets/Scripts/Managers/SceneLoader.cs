using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BrasaVia.Core
{
    /// <summary>
    /// Statischer Scene-Router für echte Unity-Szenenwechsel.
    ///
    /// Boot  → Login  → TutorialSektor → Hangar → [Sektor-Szene] → Hangar
    ///       → Game (prozedural, kein Dateiname bekannt)
    ///
    /// Eine Ebene pro Szene:
    ///   Boot             – Splash-Screen (kurze Einblendung)
    ///   Login            – Login + Registrierung + Charakterauswahl + Schiffsauswahl
    ///   TutorialSektor   – Erste Mission; Tutorial-Skript → Hangar wenn abgeschlossen
    ///   Hangar           – Loadout + Docking + Abflug-Schalter
    ///   [Sektor-Szene]   – z.B. AlphaPrime: eigener Dateiname, eigenes Aussehen
    ///   Game             – Prozedural generierte Sektoren (kein fester Dateiname)
    ///
    /// Neue Sektor-Szene: RegisterSectorScene("sektor_key", "SzeneName")
    /// </summary>
    public static class SceneLoader
    {
        public const string Boot           = "Boot";
        public const string Login          = "Login";
        public const string Tutorial       = "TutorialSektor";  // Eigene Szene (statt DungeonBossRoom)
        public const string Hangar         = "Hangar";
        public const string Game           = "Game";            // kein Dateiname – prozedurale Sektoren

        /// <summary>
        /// Bekannte Sektor-Index → Unity-Szenenname.
        /// Szenen werden hier registriert sobald sie in der Build-Szene-Liste angelegt sind.
        /// Noch nicht registriert → fällt auf Game-Szene zurück.
        /// </summary>
        private static readonly Dictionary<string, string> _sectorSceneMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "tutorial",    Tutorial     },
            { "alpha-prime", "AlphaPrime" },
        };

        /// <summary>
        /// Szenen die nie wirklich entladen werden.
        /// "PersistentUI" ist die einzige Szene, die auch sektorübergreifend erhalten bleibt.
        /// </summary>
        internal static readonly HashSet<string> PersistentScenes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "PersistentUI"
        };

        // UI-Szene die automatisch zusammen geladen wird wenn Gameplay-Szene
        // geladen wird (verhindert permanenten UI-Verlust nach UnloadSceneAsync)
        internal static readonly Dictionary<string, string> GameplayUIMap =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { Tutorial,     "TutorialUI" },
                { "MainMenu",   "MainMenuUI" },
            };

        /// <summary>
        /// While true, further Load and LoadAsync calls are dropped, not queued.
        /// </summary>
        private static bool _isLoading;
        public static bool IsLoading => _isLoading;

        // ── Öffentliche Lade-Methoden ─────────────────────────────────────────

        /// <summary>
        /// Sprungbereit in Sektor-Szene laden.
        /// Falls noch keine Szene für diesen Sektor registriert ist → Game (prozedural).
        /// </summary>
        public static void LoadSector(string sectorKey)
        {
            // Lookup ignores case; null, empty or unregistered keys all load the procedural Game
            // scene.
            if (!string.IsNullOrEmpty(sectorKey) &&
                _sectorSceneMap.TryGetValue(sectorKey, out string specificScene))
            {
                Debug.Log($"[SceneLoader] Sektor '{sectorKey}' → Custom-Szene '{specificScene}'");
                Load(specificScene);
            }
            else
            {
                Debug.Log($"[SceneLoader] Sektor '{sectorKey}' → Game (prozedural)");
                Load(Game);
            }
        }

        /// <summary>Ermöglicht Sektor-Szenen nachträglich zu registrieren (z.B. von Trigger-Skript).</summary>
        public static void RegisterSectorScene(string sectorKey, string sceneName)
            => _sectorSceneMap[sectorKey] = sceneName;

        /// <summary>
        /// Allgemeiner Lade-Einstieg: lädt die angegebene Szene über einen SceneLoadHelper.
        /// </summary>
        public static void Load(string sceneName)
        {
            // A request during an ongoing load is ignored silently, so the caller gets no signal
            // that nothing happened.
            if (_isLoading) return;
            _isLoading = true;
            // The helper runs the coroutine because a static class cannot start coroutines itself.
            var go = new GameObject("_SceneLoadHelper");
            var helper = go.AddComponent<SceneLoadHelper>();
            helper.StartLoad(sceneName);
        }

        /// <summary>
        /// Asynchroner Lade-Iterator für Stellen, die erst Speichern muessen bevor sie Szene wechseln.
        /// </summary>
        public static IEnumerator LoadAsync(string sceneName)
        {
            // The caller must run this with StartCoroutine; when a load is already running it ends
            // immediately without loading.
            if (_isLoading) yield break;
            _isLoading = true;

            // Save aktuelle Position bevor wir die Szene wechseln
            if (BrasaVia.Managers.StatTracker.Instance != null)
            {
                var saveTask = BrasaVia.Managers.StatTracker.Instance.SavePositionNow();
                yield return new WaitUntil(() => saveTask.IsCompleted);
            }

            // Additiv laden und die übrigen Szenen entladen: persistente Szenen bleiben erhalten
            var op = SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Additive);
            // Unity stops progress at 0.9 while activation is held, so the loop below waits for
            // that value before letting the scene activate.
            op.allowSceneActivation = false;
            while (op.progress < 0.9f) yield return null;
            op.allowSceneActivation = true;
            yield return op;
            // Set before unloading so the new scene is already active while the old ones are
            // removed.
            SceneManager.SetActiveScene(SceneManager.GetSceneByName(sceneName));
            _isLoading = false;
            // Iterates from the end so removals do not shift the indices of scenes not yet
            // checked; these unloads are started but not awaited.
            for (int i = SceneManager.sceneCount - 1; i >= 0; i--)
            {
                var s = SceneManager.GetSceneAt(i);
                if (s.isLoaded && s.name != sceneName && !PersistentScenes.Contains(s.name))
                    SceneManager.UnloadSceneAsync(s);
            }
        }

        /// <summary>
        /// Reset _isLoading flag (called by SceneLoadHelper nach Abschluss des Ladens).
        /// </summary>
        internal static void ResetLoadingFlag() => _isLoading = false;
    }
}
