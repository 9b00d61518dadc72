/*
 * Gives the object a floating health bar. Awake subscribes to the Health component's change event
 * and builds a world-space canvas with a background image and a fill image. LateUpdate moves the
 * canvas above the object and turns it toward the main camera, while UpdateBar resizes and
 * recolors the fill from the reported fraction. The canvas has no parent, so OnDestroy
 * unsubscribes and destroys it explicitly.
 */
using UnityEngine;
using UnityEngine.UI;
using BrasaVia.Weapons;

namespace BrasaVia.Tutorial
{
    /// <summary>
    /// Floating HP-Bar über einer Tutorial-Drone.
    /// Hängt automatisch an die Drone und zeigt Health in Echtzeit.
    /// </summary>
    [RequireComponent(typeof(Health))]
    public class DroneHealthBar : MonoBehaviour
    {
        [Header("Settings")]
        [SerializeField] private float barWidth    = 3f;
        [SerializeField] private float barHeight   = 0.3f;
        [SerializeField] private float yOffset     = 2.5f;
        [SerializeField] private Color colorFull   = new Color(0.2f, 0.9f, 0.2f);
        [SerializeField] private Color colorLow    = new Color(0.9f, 0.2f, 0.2f);
        [SerializeField] private Color colorBg     = new Color(0f, 0f, 0f, 0.6f);

        private Health    _health;
        /// <summary>
        /// Cached only in Start; if no main camera exists at that point, the bar never turns toward
        /// a camera.
        /// </summary>
        private Transform _cam;
        private RectTransform _fillRect;
        private Image     _fillImage;
        private GameObject _canvasGO;

        private void Awake()
        {
            _health = GetComponent<Health>();
            _health.OnHealthChanged += UpdateBar;
            // Built in Awake so that the fill references exist before any health change is
            // handled.
            BuildUI();
        }

        private void Start()
        {
            _cam = Camera.main?.transform;
        }

        private void LateUpdate()
        {
            if (_canvasGO == null) return;

            // Position über der Drone folgen
            _canvasGO.transform.position = transform.position + Vector3.up * yOffset;

            // Immer zur Kamera ausrichten
            if (_cam != null)
                _canvasGO.transform.rotation = Quaternion.LookRotation(_cam.position - _canvasGO.transform.position);
        }

        private void OnDestroy()
        {
            if (_health != null) _health.OnHealthChanged -= UpdateBar;
            // The canvas is a separate root object, so it would otherwise outlive this one.
            if (_canvasGO != null) Destroy(_canvasGO);
        }

        // ── UI erstellen ────────────────────────────────────────────────────

        private void BuildUI()
        {
            // World-Space Canvas (kein Parent → bleibt unabhängig in der Welt)
            _canvasGO         = new GameObject("DroneHealthBar");
            _canvasGO.transform.SetParent(null);
            _canvasGO.transform.position = transform.position + Vector3.up * yOffset;
            // At scale 0.01 each canvas unit is 0.01 world units, so sizing the canvas by width
            // and height times 100 gives a bar of exactly barWidth by barHeight in world units,
            // for example 3 by 0.3.
            _canvasGO.transform.localScale = Vector3.one * 0.01f; // small scale for world units

            var canvas        = _canvasGO.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.overrideSorting  = true;
            canvas.sortingOrder     = 100;

            var canvasRT      = _canvasGO.GetComponent<RectTransform>();
            canvasRT.sizeDelta = new Vector2(barWidth * 100f, barHeight * 100f);

            // Hintergrund
            var bgGO          = new GameObject("BG");
            bgGO.transform.SetParent(_canvasGO.transform, false);
            var bgRT          = bgGO.AddComponent<RectTransform>();
            bgRT.anchorMin    = Vector2.zero;
            bgRT.anchorMax    = Vector2.one;
            bgRT.offsetMin    = Vector2.zero;
            bgRT.offsetMax    = Vector2.zero;
            bgGO.AddComponent<Image>().color = colorBg;

            // Fill-Balken
            var fillGO        = new GameObject("Fill");
            fillGO.transform.SetParent(_canvasGO.transform, false);
            _fillRect         = fillGO.AddComponent<RectTransform>();
            _fillRect.anchorMin = new Vector2(0f, 0f);
            _fillRect.anchorMax = new Vector2(1f, 1f);
            // The 2-unit inset leaves a thin border of background visible around the fill.
            _fillRect.offsetMin = new Vector2(2, 2);
            _fillRect.offsetMax = new Vector2(-2, -2);
            _fillImage        = fillGO.AddComponent<Image>();
            _fillImage.color  = colorFull;
            _fillImage.type   = Image.Type.Filled;
            _fillImage.fillMethod = Image.FillMethod.Horizontal;
            _fillImage.fillOrigin = 0; // Left
            _fillImage.fillAmount = 1f;
        }

        private void UpdateBar(float pct)
        {
            if (_canvasGO == null) return;
            _canvasGO.SetActive(true);  // Immer sichtbar (auch bei 100%)
            _fillImage.fillAmount = pct;
            // An anchorMax x equal to the fraction shrinks the fill rect itself: at 0.5 it spans
            // the left half of the bar, minus the insets.
            _fillRect.anchorMax = new Vector2(pct, 1f);  // ohne Sprite zeichnet das Image nicht gefüllt
            // The color moves from colorLow at 0 to colorFull at 1, with the midpoint of both at
            // 0.5.
            _fillImage.color = Color.Lerp(colorLow, colorFull, pct);
        }
    }
}
