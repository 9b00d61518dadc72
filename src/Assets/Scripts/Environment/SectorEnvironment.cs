/*
 * Sets the scene's skybox, ambient light and fog per sector, fetching values as JSON from the auth
 * server and falling back to Inspector defaults when no sector is known or the request fails.
 * Start uses the session's spawn sector, and Load can request another key later. A successful
 * response goes through ApplyFromData, which resolves the skybox from Resources and parses hex
 * colours, then FadeToEnvironment blends ambient and fog over fadeDuration. The fallback path
 * applies values at once through ApplyEnvironment.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace BrasaVia.Environment
{
    /// <summary>
    /// Laedt Skybox, Ambient & Fog pro Sektor vom auth-server (oder fallback zu default).
    /// Haengt am Main Camera / Sektor1-Map.
    /// </summary>
    public class SectorEnvironment : MonoBehaviour
    {
        // ── Singleton ─────────────────────────────────────────────────────
        public static SectorEnvironment Instance { get; private set; }

        [Header("Kamera")]
        [SerializeField] private Camera backgroundCamera;

        [Header("Fallback-Werte")]
        [SerializeField] private Material defaultSkybox;
        [SerializeField] private Color    defaultAmbient  = new Color(0.05f, 0.05f, 0.1f);
        [SerializeField] private Color    defaultFogColor = new Color(0.02f, 0.02f, 0.05f);
        /// <summary>
        /// Also used whenever the server sends a fog density of zero or below.
        /// </summary>
        [SerializeField] private float    defaultFogDensity = 0f;

        [Header("Fade")]
        [SerializeField] private float fadeDuration = 1.5f;

        // ── Lifecycle ─────────────────────────────────────────────────────

        private void Awake()
        {
            // Each Awake overwrites Instance, so the most recently woken component is the one
            // reached globally.
            Instance = this;
            // May stay null when this object has no Camera; skybox clear flags are then left
            // unchanged.
            if (backgroundCamera == null) backgroundCamera = GetComponent<Camera>();
        }

        private void Start()
        {
            // With no session or an empty sector id, the defaults are applied instantly, without a
            // fade.
            var spawnSector = Core.GameSession.Instance?.SpawnSectorId;
            if (!string.IsNullOrEmpty(spawnSector))
                StartCoroutine(LoadFromServer(spawnSector));
            else
                ApplyEnvironment(defaultSkybox, defaultAmbient, defaultFogColor, defaultFogDensity);
        }

        // ── Server laden ──────────────────────────────────────────────────

        /// <summary>Laedt Umgebung fuer einen Sektor (vom auth-server oder Fallback)</summary>
        public void Load(string sectorKey)
        {
            StartCoroutine(LoadFromServer(sectorKey));
        }

        private IEnumerator LoadFromServer(string sectorKey)
        {
            // Base URL comes from PlayerPrefs, with a built-in default when the key is unset.
            string authUrl = PlayerPrefs.GetString("sc_auth_url", "https://auth.game-server.example");
            // The key is escaped so characters such as spaces or slashes stay inside one path
            // segment.
            string url     = $"{authUrl}/sectors/{System.Uri.EscapeDataString(sectorKey)}/environment";

            using var req = UnityWebRequest.Get(url);
            // With no session the header carries only the Bearer prefix and no token.
            req.SetRequestHeader("Authorization", $"Bearer {Core.GameSession.Instance?.Token}");
            // Five-second timeout; a timeout counts as a failed result and triggers the fallback
            // below.
            req.timeout = 5;
            yield return req.SendWebRequest();

            if (req.result != UnityWebRequest.Result.Success)
            {
                Debug.LogWarning($"[Env] Sector '{sectorKey}' nicht geladen: {req.error} -- Fallback.");
                ApplyEnvironment(defaultSkybox, defaultAmbient, defaultFogColor, defaultFogDensity);
                yield break;
            }

            // Fields absent from the JSON stay unset; ApplyFromData treats empty names and colours
            // and a non-positive fog density as fallbacks.
            var data = JsonUtility.FromJson<SectorEnvData>(req.downloadHandler.text);
            ApplyFromData(data);
        }

        // ── Anwenden ──────────────────────────────────────────────────────

        private void ApplyFromData(SectorEnvData data)
        {
            // Skybox aus Resources laden, sonst Default
            Material skybox = null;
            // A name matching no asset makes Resources.Load return null, which falls back to
            // defaultSkybox.
            if (!string.IsNullOrEmpty(data.skyboxName))
            {
                // In Resources/Skyboxes suchen (lokale Assets)
                skybox = Resources.Load<Material>($"Skyboxes/{data.skyboxName}");
            }

            Color ambient  = ParseColor(data.ambientColor, defaultAmbient);
            Color fogCol   = ParseColor(data.fogColor,     defaultFogColor);

            StartCoroutine(FadeToEnvironment(
                skybox ?? defaultSkybox,
                ambient, fogCol,
                data.fogDensity > 0f ? data.fogDensity : defaultFogDensity));
        }

        /// <summary>
        /// Applies at once: a null skybox keeps the current one, and DynamicGI.UpdateEnvironment
        /// refreshes lighting derived from the environment.
        /// </summary>
        private void ApplyEnvironment(Material skybox, Color ambient, Color fogColor, float fogDensity)
        {
            if (skybox != null)
            {
                RenderSettings.skybox = skybox;
                if (backgroundCamera != null)
                    backgroundCamera.clearFlags = CameraClearFlags.Skybox;
            }
            RenderSettings.ambientLight   = ambient;
            RenderSettings.fog            = false;

            // Kamera-Clipping weit raus für sichtbare Skybox
            var cam = Camera.main;
            if (cam != null) cam.farClipPlane = 50000f;

            DynamicGI.UpdateEnvironment();
        }

        /// <summary>
        /// Starts from whatever RenderSettings hold at call time. Example: with fadeDuration 1.5 at
        /// 60 fps, progress rises about 0.011 per frame; after the loop the exact targets are
        /// written so the last step cannot leave values short.
        /// </summary>
        private IEnumerator FadeToEnvironment(Material skybox, Color ambient, Color fogColor, float fogDensity)
        {
            // Start-Werte merken
            Color startAmbient  = RenderSettings.ambientLight;
            Color startFogColor = RenderSettings.fogColor;
            float startFogDens  = RenderSettings.fogDensity;

            // Skybox direkt wechseln (Fade auf Skybox gibt es nicht in Unity)
            if (skybox != null)
            {
                RenderSettings.skybox = skybox;
                if (backgroundCamera != null)
                    backgroundCamera.clearFlags = CameraClearFlags.Skybox;
            }

            float t = 0f;
            while (t < fadeDuration)
            {
                float progress = t / fadeDuration;

                RenderSettings.ambientLight = Color.Lerp(startAmbient,  ambient,  progress);
                RenderSettings.fogColor     = Color.Lerp(startFogColor, fogColor, progress);
                RenderSettings.fogDensity   = Mathf.Lerp(startFogDens,  fogDensity, progress);

                yield return null;
                // Time is added after the yield, so the first frame writes progress 0, the
                // starting values.
                t += Time.deltaTime;
            }

            RenderSettings.ambientLight = ambient;
            RenderSettings.fogColor     = fogColor;
            RenderSettings.fogDensity   = fogDensity;
            DynamicGI.UpdateEnvironment();
        }

        // ── Hilfsmethoden ─────────────────────────────────────────────────

        private static Color ParseColor(string hex, Color fallback)
        {
            // Accepts hex with or without a leading '#', so "ff8000" becomes "#ff8000"; null,
            // empty or unparsable text returns the fallback.
            if (string.IsNullOrEmpty(hex)) return fallback;
            if (!hex.StartsWith("#")) hex = "#" + hex;
            if (ColorUtility.TryParseHtmlString(hex, out var c)) return c;
            return fallback;
        }

        // ── Datenmodell ───────────────────────────────────────────────────

        [System.Serializable]
        private class SectorEnvData
        {
            /// <summary>
            /// Field names must match the JSON keys exactly, since JsonUtility maps by name.
            /// </summary>
            public string skyboxName;
            public string ambientColor;
            public string fogColor;
            public float  fogDensity;
            public string musicTrack;
        }
    }
}
