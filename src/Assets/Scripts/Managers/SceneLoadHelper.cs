using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BrasaVia.Core
{
    /// <summary>
    /// Helper-MonoBehaviour der die Szenen-Ladeoperation trägt.
    /// Automatisch erstellt + zerstört von SceneLoader.
    /// </summary>
    internal class SceneLoadHelper : MonoBehaviour
    {
        /// <summary>
        /// The helper is created in the active scene, which DoLoad unloads; without
        /// DontDestroyOnLoad the coroutine would die with it.
        /// </summary>
        public void StartLoad(string sceneName)
        {
            DontDestroyOnLoad(gameObject);
            StartCoroutine(DoLoad(sceneName));
        }

        private IEnumerator DoLoad(string sceneName)
        {
            // Warte auf das Speichern der Position bevor die Szene wechselt.
            // WaitUntil statt .Result – blockiert den Main-Thread nicht.
            if (BrasaVia.Managers.StatTracker.Instance != null)
            {
                var saveTask = BrasaVia.Managers.StatTracker.Instance.SavePositionNow();
                // A faulted or cancelled save also counts as completed, so loading always
                // continues.
                yield return new WaitUntil(() => saveTask.IsCompleted);
            }


            // Alle nicht-persistenten Szenen entladen – jede Szene MUSS frisch geladen werden!
            // Grund: Schiff-Position, Camera, NPCs leben in der Szene → müssen bei Neuladung rekonstruiert werden
            var toUnload = new List<string>();
            // Names are collected first because unloading while iterating would change sceneCount
            // and the indices.
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                var s = SceneManager.GetSceneAt(i);
                if (s.isLoaded && !SceneLoader.PersistentScenes.Contains(s.name))
                    toUnload.Add(s.name);
            }
            foreach (var name in toUnload)
            {
                // UnloadSceneAsync can return null, for example for the last loaded scene; that
                // scene is then skipped instead of awaited.
                var op = SceneManager.UnloadSceneAsync(name);
                if (op != null) yield return op;
            }

            // Szene additiv laden (persistente Szenen bleiben erhalten)
            yield return SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Additive);

            // Zugehörige UI-Szene additiv nachladen
            if (SceneLoader.GameplayUIMap.TryGetValue(sceneName, out string uiScene))
            {
                // The UI scene loads after the gameplay scene, and SetActiveScene below keeps the
                // gameplay scene active.
                yield return SceneManager.LoadSceneAsync(uiScene, LoadSceneMode.Additive);
            }

            var loaded = SceneManager.GetSceneByName(sceneName);
            if (loaded.IsValid())
                SceneManager.SetActiveScene(loaded);

            // _isLoading=false SOFORT setzen (nicht warten auf destroy()-Ausführungszeitpunkt),
            // damit direkt folgende Szenen-Ladungen nicht blockiert werden.
            SceneLoader.ResetLoadingFlag();

            // SectorLoader auf neuer Szene triggern, wenn gerade ein Sektor geladen wird.
            if (SectorLoader.Instance != null)
            {
                var gsm = GameStateManager.Instance;
                if (gsm != null && gsm.CurrentState == GameStateManager.GameState.LoadingSector)
                {
                    Debug.Log("[SceneLoadHelper] Szenen fertig — triggere SectorLoader.TriggerSectorLoad()");
                    SectorLoader.Instance.TriggerSectorLoad();
                }
            }

            // Destroyed only after the flag reset and sector trigger, since the coroutine stops
            // with its GameObject.
            Destroy(gameObject);
        }
    }
}
