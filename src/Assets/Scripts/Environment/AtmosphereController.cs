using System;
using System.Collections;
using BrasaVia.Network;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace BrasaVia.Environment
{
    /// <summary>
    /// Konfiguriert Weltraum-Atmosphäre pro Sektor via _SceneAtmosphere-Prefab.
    ///
    /// Flow bei Enter: GET /sectors/{id}/environment
    ///   → Backend JSON mappen
    ///   → Partikel-Felder konfigurieren (Dust Particles)
    ///   → Sonne konfigurieren (Light + Sphere-emissive)
    ///   → Ambient anwenden, Fog deaktivieren
    ///   → Skybox tauschen (RenderSettings.skybox)
    ///
    /// Bei HTTP-Fehler: greift auf die im Inspector konfigurierten Defaults zurück.
    /// </summary>
    public class AtmosphereController : MonoBehaviour
    {
        [Header("Pflicht-Referenzen")]
        [Tooltip("Das ParticleSystem für Weltraumstaub (Child der Main Camera)")]
        [SerializeField] private ParticleSystem dustParticles;
        [Tooltip("Das Directional Light (Fernsonne)")]
        [SerializeField] private Light          sunLight;
        [Tooltip("Die sichtbare Sonnenscheibe (Sphere weit weg)")]
        [SerializeField] private MeshRenderer   sunDiscRenderer;

        [Header("Optionale Referenzen")]
        [Tooltip("Skybox-Materialien pro Name -- Key = skyboxName aus DB")]
        [SerializeField] private SkyboxEntry[] skyboxMaterials = Array.Empty<SkyboxEntry>();

        [Header("Fallback-Defaults (wenn DB keine Daten liefert)")]
        [SerializeField] private Color defaultParticleColor = new Color(0.7f, 0.8f, 1f, 0.3f);
        [SerializeField] private int   defaultParticleCount = 100;
        [SerializeField] private Color defaultSunColor      = new Color(1f, 0.95f, 0.8f);
        [SerializeField] private float defaultSunIntensity  = 0.5f;
        [SerializeField] private Color defaultAmbientColor  = new Color(0.1f, 0.1f, 0.18f);
        [SerializeField] private Color defaultFogColor      = new Color(0.05f, 0.05f, 0.1f);
        [SerializeField] private float defaultFogDensity    = 0.0003f;

        // ── Singleton ──────────────────────────────────────────────────────────
        public static AtmosphereController Instance { get; private set; }

        private string _baseUrl => PlayerPrefs.GetString("sc_auth_url", "https://auth.example");
        /// <summary>
        /// Set once in Awake. It stays true after the dust is reparented to the camera, where
        /// IsChildOf(transform) would then be false.
        /// </summary>
        private bool _ownsDust;   // Staub gehört zu diesem Prefab – auch nachdem er an die Kamera gehängt wurde

        private void Awake()
        {
            // Singleton absichern
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            // A duplicate destroys its whole GameObject and returns before any lookup, so only the
            // first instance touches the scene.
            Instance = this;

            // Childs im _SceneAtmosphere-Prefab finden (falls nicht gesetzt)
            if (dustParticles == null)
                dustParticles = GetComponentInChildren<ParticleSystem>();

            if (sunLight == null)
                sunLight = GetComponentInChildren<Light>();

            if (sunDiscRenderer == null)
            {
                // Only a direct child with exactly this name is found, so renaming the disc child
                // breaks auto-wiring.
                var discTransform = transform.Find("Space Sun Disc");
                if (discTransform != null)
                    sunDiscRenderer = discTransform.GetComponent<MeshRenderer>();
            }

            // Partikel an Kamera koppeln -- bleiben bei Kamera, bewegen sich nicht mit dem Schiff
            // Nur wenn das ParticleSystem Child von diesem Prefab ist:
            //   → AttachParticlesToCamera() aufrufen
            // Sonst (manuell in der Scene platziert): nicht anfassen
            if (dustParticles != null && (_ownsDust = dustParticles.transform.IsChildOf(transform)))
            {
                // Space Dust ist Child von diesem Prefab → prüfen ob schon Scene-Objekt
                if (dustParticles.gameObject.scene.IsValid())
                {
                    // Scene-Objekt → simulationSpace setzen
                    var mainNow = dustParticles.main;
                    // Local space is set before reparenting, so existing particles move with the
                    // camera rather than staying where they are in the world.
                    mainNow.simulationSpace = ParticleSystemSimulationSpace.Local;
                }
                // This does nothing while no Main Camera exists. ApplyConfig calls it again on
                // every apply.
                AttachParticlesToCamera();
            }
            else if (dustParticles != null)
            {
                Debug.Log($"[AtmosphereController] Space Dust Particles '{dustParticles.name}' manuell erstellt -- wird NICHT überschrieben.");
            }
        }

        private void OnDestroy()
        {
            // Only the live singleton clears Instance, so a destroyed duplicate cannot reset it.
            if (Instance == this) Instance = null;
        }

        // ── Öffentlicher Einstiegspunkt ────────────────────────────────────────

        /// <summary>
        /// Atmosphäre für einen Sektor laden und anwenden.
        /// </summary>
        public void Apply(string sectorKey)
        {
            // Each call starts its own request. Overlapping calls all apply their result, and the
            // one that finishes last wins. Destroying this object stops the coroutine before
            // anything is applied.
            StartCoroutine(FetchAndApply(sectorKey));
        }

        /// <summary>Defaults auf alle Systeme anwenden (Editor / Debug / kein Backend).</summary>
        public void ApplyDefaults()
        {
            // An empty skyboxName leaves the current skybox unchanged.
            var cfg = new AtmosphereConfig
            {
                particleColor = defaultParticleColor,
                particleCount = defaultParticleCount,
                sunColor      = defaultSunColor,
                sunIntensity  = defaultSunIntensity,
                ambientColor  = defaultAmbientColor,
                fogColor      = defaultFogColor,
                fogDensity    = defaultFogDensity,
                skyboxName    = ""
            };
            ApplyConfig(cfg);
        }

        // ── Backend-Fetch ─────────────────────────────────────────────────────

        /// <summary>Minimale JSON-Antwort vom Backend.</summary>
        [Serializable]
        private class EnvironmentResponse
        {
            public string skyboxName;
            public string ambientColor;
            public string fogColor;
            public float  fogDensity;
            public string musicTrack;
            public string particleColor;
            public int    particleCount;
            public string sunColor;
            public float  sunIntensity;
        }

        private IEnumerator FetchAndApply(string sectorKey)
        {
            string url   = $"{_baseUrl}/sectors/{Uri.EscapeUriString(sectorKey)}/environment";
            string token = BackendAPI.AuthToken;

            using var req = UnityWebRequest.Get(url);
            if (!string.IsNullOrEmpty(token))
                req.SetRequestHeader("Authorization", $"Bearer {token}");
            // The timeout is in seconds. A timeout counts as a non-success and falls back to
            // defaults.
            req.timeout = 5;

            yield return req.SendWebRequest();

            // Any non-success result (no connection, HTTP error status, timeout) applies the
            // Inspector defaults instead.
            if (req.result != UnityWebRequest.Result.Success)
            {
                Debug.LogWarning($"[AtmosphereController] Backend nicht erreichbar ({req.error}) -- nutze Defaults.");
                ApplyDefaults();
                yield break;
            }

            EnvironmentResponse data = null;
            // JsonUtility leaves missing fields as null or 0. For example, "{}" maps entirely to
            // defaults below.
            try { data = JsonUtility.FromJson<EnvironmentResponse>(req.downloadHandler.text); }
            catch (Exception e)
            {
                Debug.LogWarning($"[AtmosphereController] JSON-Parse-Fehler: {e.Message} -- nutze Defaults.");
                ApplyDefaults();
                yield break;
            }

            // In the mapping below, any value <= 0 for fogDensity, particleCount or sunIntensity
            // is replaced by the default. The backend therefore cannot turn the sun or the dust
            // off with 0.
            if (data == null) { ApplyDefaults(); yield break; }

            // Backend-Werte mappen (Hex-Strings → Color, null/0-Werte → Defaults)
            var cfg = new AtmosphereConfig
            {
                skyboxName    = data.skyboxName    ?? "",
                fogDensity    = data.fogDensity > 0  ? data.fogDensity    : defaultFogDensity,
                particleCount = data.particleCount > 0 ? data.particleCount : defaultParticleCount,
                sunIntensity  = data.sunIntensity > 0  ? data.sunIntensity  : defaultSunIntensity,
                ambientColor  = ParseHex(data.ambientColor,  defaultAmbientColor),
                fogColor      = ParseHex(data.fogColor,      defaultFogColor),
                particleColor = ParseHex(data.particleColor, defaultParticleColor),
                sunColor      = ParseHex(data.sunColor,      defaultSunColor),
            };

            ApplyConfig(cfg);
            Debug.Log($"[AtmosphereController] Atmosphäre angewendet: Sektor '{sectorKey}' | Skybox='{cfg.skyboxName}' | Partikel={cfg.particleCount}");
        }

        // ── Atmosphäre anwenden ───────────────────────────────────────────────

        private class AtmosphereConfig
        {
            /// <summary>
            /// These initializers only apply to fields left unset. Both construction sites set
            /// every field.
            /// </summary>
            public string skyboxName    = "";
            public Color  particleColor = Color.white;
            public int    particleCount = 100;
            public Color  sunColor      = Color.white;
            public float  sunIntensity  = 0.5f;
            public Color  ambientColor  = Color.black;
            public Color  fogColor      = Color.black;
            public float  fogDensity    = 0.0003f;
        }

        /// <summary>
        /// Order: dust, sun light, sun disc, ambient/fog/clip plane, then skybox. The disc position
        /// depends on the light's current rotation.
        /// </summary>
        private void ApplyConfig(AtmosphereConfig cfg)
        {
            // ── 1. Space Dust Particles konfigurieren ─────────────────────────
            // NUR konfigurieren wenn das Particle Prefab-Child von diesem Prefab ist
            // Wenn manuell in der Scene platziert → überspringen
            if (dustParticles != null && _ownsDust)
            {
                // Partikel wieder an Kamera hängen (falls durch Editor verschoben)
                AttachParticlesToCamera();

                var main = dustParticles.main;
                main.simulationSpace = ParticleSystemSimulationSpace.Local; // folgen der Kamera mit
                main.startColor      = cfg.particleColor;
                // The cap is fixed and independent of particleCount, which is an emission rate per
                // second. At a rate of 100 with up to 10 s lifetime, about 1000 particles are
                // alive, which is the cap. Higher rates get clipped.
                main.maxParticles    = 1000;
                main.startLifetime   = new ParticleSystem.MinMaxCurve(5f, 10f);
                main.startSpeed      = new ParticleSystem.MinMaxCurve(1.5f, 3f);
                main.startSize       = new ParticleSystem.MinMaxCurve(0.1f, 0.3f);
                main.gravityModifier = new ParticleSystem.MinMaxCurve(0f);

                var emission = dustParticles.emission;
                emission.rateOverTime = cfg.particleCount;

                // Play is only called when stopped, so reapplying a sector does not restart the
                // dust.
                if (!dustParticles.isPlaying) dustParticles.Play();
            }
            else if (dustParticles != null)
            {
                // Manuell platzierter Particle Prefab → respektieren aber nicht Prefab selbst überschreiben
                Debug.Log($"[AtmosphereController] Space Dust Particles '{dustParticles.name}' manuell erstellt -- Konfiguration übersprungen.");
            }

            // ── 2. Directional Light (Fernsonne) ──────────────────────────────
            if (sunLight != null)
            {
                sunLight.color     = cfg.sunColor;
                sunLight.intensity = cfg.sunIntensity;
            }

            // ── 3. Sphere Sonnenscheibe (Oberfläche emissiv + Position synch.) ─
            if (sunDiscRenderer != null)
            {
                // Position: genau gegenüber dem Directional Light
                if (sunLight != null)
                    sunDiscRenderer.transform.position = -sunLight.transform.forward * 5000f;

                // Farbe → Emissive für Bloom-Effekt
                var mat = sunDiscRenderer.material;
                // Multiplying by 3 pushes the colour above 1 so it blooms. For example, default
                // (1, 0.95, 0.8) becomes (3, 2.85, 2.4). Reading .material gives this renderer its
                // own material copy, so the shared asset stays unchanged.
                var brightColor = new Color(
                    cfg.sunColor.r * 3f,
                    cfg.sunColor.g * 3f,
                    cfg.sunColor.b * 3f,
                    1f
                );
                // Each property is only set where the shader has it, so other shaders are skipped
                // silently.
                if (mat.HasProperty("_BaseColor"))     mat.SetColor("_BaseColor",     brightColor);
                if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", brightColor);
            }

            // ── 4. Ambient & Fog (Fog deaktiviert) ─────────────────────────────
            RenderSettings.ambientMode  = AmbientMode.Flat;
            RenderSettings.ambientLight = cfg.ambientColor;
            // Fog is always switched off here, whatever the config holds.
            RenderSettings.fog          = false;

            // Sichtweite der Kamera für ferne Sonnenscheibe erhöhen
            var cam = Camera.main;
            // The disc sits 5000 units opposite the light. A far plane of 50000 keeps it visible.
            // Only the camera tagged MainCamera is changed.
            if (cam != null)
                cam.farClipPlane = 50000f;

            // ── 5. Skybox ──────────────────────────────────────────────────────
            if (!string.IsNullOrEmpty(cfg.skyboxName))
                ApplySkybox(cfg.skyboxName);
        }

        // ── Partikel an Kamera hängen ────────────────────────────────────────

        /// <summary>
        /// Hängt das Space Dust ParticleSystem an die Main Camera.
        /// Dadurch folgt der Staub der Kamera, bleibt aber im Bildausschnitt.
        /// Simulation Space → Local, damit Partikel korrekt zur Kamera folgen.
        /// </summary>
        private void AttachParticlesToCamera()
        {
            // Safe to call repeatedly. Each branch below leaves the dust parented to the camera.
            if (dustParticles == null) return;

            // Prüfen ob das Particle ein Child des AtmosphereController Prefabs ist
            // Wenn es manuell in der Scene platziert wurde, NICHT an Camera hängen
            if (!_ownsDust)
            {
                Debug.Log($"[AtmosphereController] Space Dust Particles '{dustParticles.name}' ist kein Child von _SceneAtmosphere -- wird NICHT verschoben.");
                return;
            }

            var mainCam = Camera.main;
            if (mainCam == null)
                return;

            // Wenn Prefab Asset: instanziieren und an Camera hängen
            // Wenn bereits Scene Object: direkt umhängen
            if (!dustParticles.gameObject.scene.IsValid())
            {
                // Prefab Asset → instanziieren
                var instance = Instantiate(dustParticles, mainCam.transform);
                // The prefab asset itself is never reparented. The copy becomes dustParticles, so
                // later calls take the reparent branches.
                instance.name = "Space Dust Particles (_SceneAtmosphere)";
                instance.transform.localPosition = Vector3.zero;
                var main = instance.main;
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                dustParticles = instance;
                Debug.Log("[AtmosphereController] Space Dust Particles: Prefab instanziiert und an Camera gehängt.");
            }
            else if (dustParticles.transform.parent == mainCam.transform)
            {
                Debug.Log("[AtmosphereController] Space Dust Particles bereits an Camera -- keine Änderung.");
            }
            else
            {
                // The world transform is kept on reparent. The local position is then zeroed so
                // the dust centres on the camera.
                dustParticles.transform.SetParent(mainCam.transform);
                dustParticles.transform.localPosition = Vector3.zero;
                Debug.Log("[AtmosphereController] Space Dust Particles von _SceneAtmosphere an Camera verschoben.");
            }
        }

        private void ApplySkybox(string skyboxName)
        {
            foreach (var entry in skyboxMaterials)
            {
                // Names match case-insensitively, and the first match wins. Later duplicates are
                // ignored.
                if (!string.Equals(entry.name, skyboxName, StringComparison.OrdinalIgnoreCase)) continue;

                RenderSettings.skybox = entry.material;
                // Environment lighting is refreshed right after the skybox changes.
                DynamicGI.UpdateEnvironment();
                return;
            }
            // With no match, the previous skybox stays active.
            Debug.LogWarning($"[AtmosphereController] Skybox '{skyboxName}' nicht in skyboxMaterials gefunden.");
        }

        // ── Hilfsmethoden ──────────────────────────────────────────────────────

        /// <summary>Hex-String (#RRGGBB) in Color umwandeln. Gibt fallback bei Fehler zurück.</summary>
        private static Color ParseHex(string hex, Color fallback)
        {
            if (string.IsNullOrEmpty(hex)) return fallback;
            // The leading # is optional. For example, "FF8000" becomes "#FF8000", which parses to
            // about (1, 0.5, 0, 1). Unparseable text returns the fallback.
            if (!hex.StartsWith("#")) hex = "#" + hex;
            return ColorUtility.TryParseHtmlString(hex, out var c) ? c : fallback;
        }

        // ── Skybox-Eintrag ────────────────────────────────────────────────────

        [Serializable]
        public class SkyboxEntry
        {
            /// <summary>
            /// Compared case-insensitively with the backend's skyboxName.
            /// </summary>
            [Tooltip("Muss mit skyboxName in DB übereinstimmen, z.B. 'Skybox_Nebula_Red'")]
            public string   name     = "";
            public Material material;
        }
    }
}
