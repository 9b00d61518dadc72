/*
 * Keeps one screen-space marker per tracked GameObject and positions all of them in LateUpdate
 * from the main camera's projection. Off-screen objects are clamped to a rectangle inset from the
 * screen edge. Markers are created from the prefab or a bare Image and anchored at the container's
 * lower-left corner, so in a full-screen pixel container anchoredPosition is a screen pixel.
 * Entries whose object was destroyed are dropped each frame. A marker is hidden while its object
 * is inactive, it is flagged invisible, or no main camera exists.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace BrasaVia.UI
{
    /// <summary>
    /// HUD-Indikatoren im indicatorsCanvas: markiert Beacons, Drohnen, Items und Ziele auf dem Bildschirm.
    /// Liegt ein Objekt außerhalb des Bildes (oder hinter der Kamera), klebt sein Indikator am Bildschirmrand.
    /// Markierte Objekte bekommen IndicatorAutoRemove, damit ihr Indikator mit ihnen verschwindet.
    /// </summary>
    public class IndicatorManager : MonoBehaviour
    {
        public static IndicatorManager Instance { get; private set; }

        [Header("UI")]
        [Tooltip("Container der Indikatoren (bildschirmfüllend, Pixel-Koordinaten; leer = dieses Objekt)")]
        [SerializeField] private Transform indicatorContainer;
        [Tooltip("Prefab eines Indikators (Image); leer = einfaches Image wird erzeugt")]
        [SerializeField] private GameObject indicatorPrefab;

        [Header("Darstellung")]
        [Tooltip("Abstand der OffScreen-Indikatoren zum Bildschirmrand (Pixel)")]
        [SerializeField] private float edgeMargin = 40f;
        [Tooltip("Größe eines Indikators (Pixel)")]
        [SerializeField] private float indicatorSize = 32f;

        private class Indicator
        {
            public RectTransform marker;
            public Image image;
            public bool visible = true;
        }

        private readonly Dictionary<GameObject, Indicator> _indicators = new Dictionary<GameObject, Indicator>();

        private void Awake()
        {
            Instance = this;
            if (indicatorContainer == null) indicatorContainer = transform;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public void AddBeaconIndicator(GameObject target, Color color)    => AddIndicator(target, color, "Beacon");
        public void AddDroneIndicator(GameObject target, Color color)     => AddIndicator(target, color, "Drone");
        public void AddItemIndicator(GameObject target, Color color)      => AddIndicator(target, color, "Item");
        public void AddObjectiveIndicator(GameObject target, Color color) => AddIndicator(target, color, "Objective");

        /// <summary>Entfernt den Indikator dieses Objekts (auch beim Zerstören über IndicatorAutoRemove).</summary>
        public void RemoveIndicator(GameObject target)
        {
            // ReferenceEquals rejects only a true null. An entry whose object was destroyed, which
            // Unity's == reports as null, can still be removed.
            if (ReferenceEquals(target, null) || !_indicators.TryGetValue(target, out Indicator ind)) return;
            _indicators.Remove(target);
            if (ind.marker != null) Destroy(ind.marker.gameObject);
        }

        public void SetIndicatorVisible(GameObject target, bool visible)
        {
            if (target != null && _indicators.TryGetValue(target, out Indicator ind)) ind.visible = visible;
        }

        public void SetIndicatorColor(GameObject target, Color color)
        {
            if (target != null && _indicators.TryGetValue(target, out Indicator ind) && ind.image != null) ind.image.color = color;
        }

        private void AddIndicator(GameObject target, Color color, string kind)
        {
            if (target == null) return;
            // Adding again for the same object replaces its marker, so the kind and color of the
            // last call win.
            if (_indicators.ContainsKey(target)) RemoveIndicator(target);

            GameObject go = indicatorPrefab != null
                ? Instantiate(indicatorPrefab, indicatorContainer)
                : new GameObject();
            go.name = $"Indicator_{kind}_{target.name}";
            // Instantiate already parents the prefab. A bare object is parented here without
            // keeping its world position.
            if (indicatorPrefab == null) go.transform.SetParent(indicatorContainer, false);

            // A prefab's Image may sit on a child, and that child's RectTransform, not the root's,
            // is what gets moved and resized.
            Image image = go.GetComponentInChildren<Image>() ?? go.AddComponent<Image>();
            image.color = color;
            RectTransform marker = image.rectTransform;
            if (indicatorPrefab == null) marker.sizeDelta = new Vector2(indicatorSize, indicatorSize);
            // Both anchors at zero put the anchor point at the container's lower-left, which
            // matches the origin of WorldToScreenPoint.
            marker.anchorMin = marker.anchorMax = Vector2.zero;

            _indicators[target] = new Indicator { marker = marker, image = image };
            // Added only once per object, even when its marker is replaced.
            if (target.GetComponent<IndicatorAutoRemove>() == null) target.AddComponent<IndicatorAutoRemove>();
            Debug.Log($"[IndicatorManager] {kind}-Indikator für '{target.name}' hinzugefügt.");
        }

        private void LateUpdate()
        {
            // Copied to a list first, because RemoveIndicator changes the dictionary being
            // enumerated.
            foreach (GameObject gone in _indicators.Keys.Where(t => t == null).ToList())
                RemoveIndicator(gone);

            Camera cam = Camera.main;
            foreach (KeyValuePair<GameObject, Indicator> pair in _indicators)
            {
                Indicator ind = pair.Value;
                if (ind.marker == null) continue;

                bool show = ind.visible && cam != null && pair.Key.activeInHierarchy;
                if (ind.marker.gameObject.activeSelf != show) ind.marker.gameObject.SetActive(show);
                if (!show) continue;

                Vector3 p = cam.WorldToScreenPoint(pair.Key.transform.position);
                Vector2 pos = new Vector2(p.x, p.y);
                // p.z is the depth in front of the camera. A negative value means the object is
                // behind it, where x and y come out mirrored.
                bool onScreen = p.z > 0f && pos.x >= 0f && pos.x <= Screen.width && pos.y >= 0f && pos.y <= Screen.height;
                if (!onScreen)
                {
                    // OffScreen: in Richtung des Objekts an den Rand (hinter der Kamera gespiegelt)
                    Vector2 center = new Vector2(Screen.width, Screen.height) * 0.5f;
                    // For points behind the camera, the direction from the centre is flipped so
                    // the marker points toward where the object lies.
                    Vector2 dir = (pos - center) * (p.z < 0f ? -1f : 1f);
                    // A point exactly at the centre has no direction, so it is sent to the bottom
                    // edge.
                    if (dir == Vector2.zero) dir = Vector2.down;
                    Vector2 half = center - new Vector2(edgeMargin, edgeMargin);
                    // Scales the direction until it first touches the inset rectangle, and a zero
                    // component divides to infinity and loses the Min. Example: at 1920×1080 with
                    // margin 40 and dir (1000, 100), half is (920, 500) and the factors are 0.92
                    // and 5. The smaller one gives (960+920, 540+92) = (1880, 632).
                    pos = center + dir * Mathf.Min(half.x / Mathf.Abs(dir.x), half.y / Mathf.Abs(dir.y));
                }
                ind.marker.anchoredPosition = pos;
            }
        }
    }
}
