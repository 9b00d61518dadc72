/*
 * Runs a one-time UI input diagnosis when the component starts and writes the results to the Unity
 * console. It checks, in order, how many EventSystems exist and which input module the single one
 * carries, how each Canvas is set up for rendering and event cameras, and whether each Canvas has
 * a GraphicRaycaster. Two inspector flags let it change the scene as it runs: it can disable extra
 * EventSystems and add missing raycasters. The checks share no state except these flags, and only
 * the EventSystem check can stop early.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace BrasaVia.UI
{
    /// <summary>
    /// Diagnose-Script zur Prüfung warum UI-Clicks nicht funktionieren.
    /// Hängt an ein GameObject in einer Szene und loggt alle wichtigen UI-Infos.
    /// 
    /// SETUP:
    /// 1. Erstelle leeres GameObject "[UIDiagnostic]"
    /// 2. Füge dieses Script hinzu
    /// 3. Starte Spiel
    /// 4. Prüfe Console für Ausgaben
    /// </summary>
    public class UIRaycastDiagnostic : MonoBehaviour
    {
        [Header("Auto-Fix")]
        [Tooltip("Fehlende GraphicRaycaster automatisch hinzufügen?")]
        public bool autoAddRaycaster = true;
        [Tooltip("Mehrere EventSystems automatisch deaktivieren (nur eines behalten)?")]
        public bool autoFixEventSystems = true;

        private void Start()
        {
            Debug.Log("═══════════════════════════════════════════════════════");
            Debug.Log("  UI RAYCAST DIAGNOSTIC START");
            Debug.Log("═══════════════════════════════════════════════════════");

            // Each check searches the scene again and logs on its own. An early return in the
            // EventSystem check does not stop the canvas and raycaster checks.
            CheckEventSystems();
            CheckCanvases();
            CheckGraphicRaycasters();

            Debug.Log("═══════════════════════════════════════════════════════");
            Debug.Log("  UI RAYCAST DIAGNOSTIC COMPLETE");
            Debug.Log("═══════════════════════════════════════════════════════");
        }

        private void CheckEventSystems()
        {
            // With FindObjectsSortMode.None the order is unspecified, so which EventSystem counts
            // as "first" and is kept during the auto-fix is not tied to any scene or hierarchy
            // position.
            var eventSystems = Object.FindObjectsByType<EventSystem>(FindObjectsSortMode.None);
            Debug.Log($"<color=cyan>[EventSystems]</color> Gefunden: {eventSystems.Length}");

            if (eventSystems.Length == 0)
            {
                Debug.LogError("⚠️ KEIN EventSystem gefunden! UI-Clicks funktionieren NICHT!");
                Debug.LogError("   FIX: Füge ein EventSystem zur Szene hinzu (GameObject → UI → Event System)");
                // Leaving here skips the input module inspection, which exists only in the
                // single-EventSystem branch below.
                return;
            }

            if (eventSystems.Length > 1)
            {
                Debug.LogWarning($"⚠️ {eventSystems.Length} EventSystems gefunden (sollte nur EINES geben)!");

                if (autoFixEventSystems)
                {
                    // Behalte das erste EventSystem, deaktiviere alle anderen
                    for (int i = 1; i < eventSystems.Length; i++)
                    {
                        // Only the component is disabled, so the duplicate EventSystem and
                        // anything else on its GameObject stay in the scene.
                        eventSystems[i].enabled = false;
                        Debug.Log($"   AUTO-FIX: EventSystem '{eventSystems[i].gameObject.name}' deaktiviert.");
                    }
                    Debug.Log($"   ✓ EventSystem '{eventSystems[0].gameObject.name}' aktiv gelassen.");
                }
                else
                {
                    Debug.LogWarning("   FIX: Deaktiviere alle außer einem EventSystem!");
                    foreach (var es in eventSystems)
                        Debug.LogWarning($"      - {es.gameObject.name} (Scene: {es.gameObject.scene.name})");
                }
            }
            else
            {
                // Genau 1 EventSystem gefunden - gut!
                var es = eventSystems[0];
                Debug.Log($"   ✓ EventSystem: {es.gameObject.name} (Scene: {es.gameObject.scene.name})");
                // Unity reports objects moved with DontDestroyOnLoad as belonging to a scene named
                // "DontDestroyOnLoad", so comparing the name shows whether this EventSystem
                // survives scene loads.
                Debug.Log($"      DontDestroyOnLoad: {es.gameObject.scene.name == "DontDestroyOnLoad"}");

                // WICHTIG: Prüfe Input Module
                var inputModule = es.GetComponent<UnityEngine.InputSystem.UI.InputSystemUIInputModule>();
                // InputSystemUIInputModule is tested first. An EventSystem that carries both
                // modules is therefore reported as correct, and the StandaloneInputModule error
                // never appears for it.
                var standaloneModule = es.GetComponent<StandaloneInputModule>();

                if (inputModule != null)
                {
                    Debug.Log("      ✓ InputSystemUIInputModule vorhanden (neues Input System)");
                }
                else if (standaloneModule != null)
                {
                    Debug.LogError("      ⚠️⚠️⚠️ KRITISCH: StandaloneInputModule gefunden!");
                    Debug.LogError("      → Funktioniert NICHT mit neuem Input System!");
                    Debug.LogError("      → FIX: PersistentUIManager.EnsureInputSystemModule() ersetzt dies automatisch!");
                }
                else
                {
                    Debug.LogWarning("      ⚠️ Kein Input Module gefunden!");
                }
            }
        }

        private void CheckCanvases()
        {
            var canvases = Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            Debug.Log($"\n<color=cyan>[Canvases]</color> Gefunden: {canvases.Length}");

            // These counters feed only the summaries after the loop. WorldSpace canvases without a
            // camera are warned about but counted in neither.
            int overlayInDontDestroy = 0;
            int missingWorldCam = 0;

            foreach (var canvas in canvases)
            {
                string scene = canvas.gameObject.scene.name;
                string mode = canvas.renderMode.ToString();
                int sortOrder = canvas.sortingOrder;

                Debug.Log($"   Canvas: {canvas.gameObject.name}");
                Debug.Log($"      Scene: {scene}");
                Debug.Log($"      RenderMode: {mode}");
                Debug.Log($"      SortingOrder: {sortOrder}");

                if (canvas.renderMode == RenderMode.ScreenSpaceCamera)
                {
                    Debug.Log($"      PlaneDistance: {canvas.planeDistance}");
                    // The test is strictly greater than 10. A distance of exactly 10 passes
                    // without a warning, while 10.5 or 100 triggers the recommendation.
                    if (canvas.planeDistance > 10f)
                    {
                        Debug.LogWarning($"      ⚠️ PlaneDistance zu groß ({canvas.planeDistance}) - UI könnte HINTER 3D-Objekten rendern!");
                        Debug.LogWarning($"      → EMPFOHLEN: PlaneDistance = 1.0 (UI immer ganz vorne)");
                    }
                }

                // PROBLEM: Overlay Canvas in DontDestroyOnLoad Scene
                if (canvas.renderMode == RenderMode.ScreenSpaceOverlay && scene == "DontDestroyOnLoad")
                {
                    Debug.LogError($"      ⚠️⚠️⚠️ KRITISCH: Canvas in DontDestroyOnLoad mit RenderMode OVERLAY!");
                    Debug.LogError($"      → UI-Clicks funktionieren NICHT! Ändere RenderMode auf 'Screen Space - Camera'!");
                    // This counts only overlay canvases in the DontDestroyOnLoad scene. The same
                    // setup in a normal scene is not flagged.
                    overlayInDontDestroy++;
                }

                // PROBLEM: ScreenSpaceCamera ohne worldCamera
                if (canvas.renderMode == RenderMode.ScreenSpaceCamera)
                {
                    if (canvas.worldCamera == null)
                    {
                        Debug.LogWarning($"      ⚠️ ScreenSpaceCamera Canvas ohne worldCamera (Event Camera)!");
                        Debug.LogWarning($"      → Setze worldCamera = Camera.main!");
                        // A ScreenSpaceCamera canvas can show both the PlaneDistance warning above
                        // and this missing-camera warning in the same pass.
                        missingWorldCam++;
                    }
                    else
                    {
                        Debug.Log($"      ✓ worldCamera: {canvas.worldCamera.name}");
                    }
                }

                // PROBLEM: WorldSpace Canvas ohne worldCamera
                if (canvas.renderMode == RenderMode.WorldSpace && canvas.worldCamera == null)
                {
                    Debug.LogWarning($"      ⚠️ WorldSpace Canvas ohne Event Camera!");
                }
            }

            if (overlayInDontDestroy > 0)
            {
                Debug.LogError($"\n⚠️⚠️⚠️ {overlayInDontDestroy} DontDestroyOnLoad Canvas(es) mit OVERLAY RenderMode gefunden!");
                Debug.LogError("LÖSUNG: PersistentUIManager.UpdateCanvasCameras() ändert dies automatisch!");
            }

            if (missingWorldCam > 0)
            {
                Debug.LogWarning($"\n⚠️ {missingWorldCam} ScreenSpaceCamera Canvas(es) ohne worldCamera!");
                Debug.LogWarning("LÖSUNG: PersistentUIManager.UpdateCanvasCameras() setzt dies automatisch!");
            }
        }

        private void CheckGraphicRaycasters()
        {
            // The canvases are searched again rather than reusing the earlier list, so this pass
            // sees whatever Canvas objects exist at this moment.
            var canvases = Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            Debug.Log($"\n<color=cyan>[GraphicRaycaster Check]</color>");

            int missingRaycaster = 0;

            foreach (var canvas in canvases)
            {
                var raycaster = canvas.GetComponent<GraphicRaycaster>();

                if (raycaster == null)
                {
                    Debug.LogWarning($"   ⚠️ Canvas '{canvas.gameObject.name}' hat KEINEN GraphicRaycaster!");
                    Debug.LogWarning($"      → UI-Clicks funktionieren NICHT auf diesem Canvas!");

                    if (autoAddRaycaster)
                    {
                        // The added raycaster uses default settings. The branch below, which
                        // prints ignoreReversedGraphics and blockingObjects, runs only for
                        // raycasters that were already present.
                        canvas.gameObject.AddComponent<GraphicRaycaster>();
                        Debug.Log($"      AUTO-FIX: GraphicRaycaster hinzugefügt.");
                    }
                    else
                    {
                        Debug.LogWarning($"      FIX: Füge GraphicRaycaster-Komponente hinzu!");
                        // The counter rises only when auto-fix is off. After a successful auto-fix
                        // the count stays 0, so the closing error never appears.
                        missingRaycaster++;
                    }
                }
                else
                {
                    Debug.Log($"   ✓ Canvas '{canvas.gameObject.name}' hat GraphicRaycaster");
                    Debug.Log($"      IgnoreReversedGraphics: {raycaster.ignoreReversedGraphics}");
                    Debug.Log($"      BlockingObjects: {raycaster.blockingObjects}");
                }
            }

            if (missingRaycaster > 0 && !autoAddRaycaster)
            {
                Debug.LogError($"\n⚠️ {missingRaycaster} Canvas(es) ohne GraphicRaycaster gefunden!");
                Debug.LogError("   Aktiviere 'autoAddRaycaster' oder füge manuell hinzu.");
            }
        }
    }
}
