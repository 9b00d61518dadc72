/*
 * Builds a list of the screen resolutions the display reports, reduced to one entry per width and
 * height, and lets the player cycle through it with two buttons that wrap around at both ends.
 * Awake fills the list and picks the entry matching the current screen size, Start shows it, and
 * Previous, Next and SelectResolution move the shared index and refresh the label. Stepping raises
 * OnResolutionChanged, but the screen only changes when ApplyResolution is called.
 */
using BrasaVia.Input;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;

namespace BrasaVia.UI
{
    /// <summary>
    /// Resolution Stepper mit Triangle Buttons (< 1920×1080 >)
    /// Lädt alle verfügbaren Auflösungen und erlaubt Step-basierte Auswahl
    /// </summary>
    public class ResolutionStepper : MonoBehaviour
    {
        [Header("UI Elements")]
        [Tooltip("Button für vorherige Auflösung")]
        public Button btnPrev;

        [Tooltip("Button für nächste Auflösung")]
        public Button btnNext;

        [Tooltip("Text-Anzeige für aktuelle Auflösung")]
        public TextMeshProUGUI valueText;

        [Header("Optionen")]
        [Tooltip("Nur Fullscreen-kompatible Auflösungen anzeigen")]
        public bool fullscreenOnly = true;

        /// <summary>
        /// Filled once in Awake and not changed afterwards; an empty list leaves _currentIndex at 0
        /// and out of range, which is why the public methods check the count or bounds first.
        /// </summary>
        private List<Resolution> _availableResolutions = new List<Resolution>();
        /// <summary>
        /// Index of the shown entry; FindCurrentResolutionIndex sets it to 0 when no entry matches
        /// the current screen size.
        /// </summary>
        private int _currentIndex = 0;

        // ──────────────── Events ────────────────

        public event System.Action<Resolution> OnResolutionChanged;

        // ──────────────── Lifecycle ────────────────

        private void Awake()
        {
            // Lade alle verfügbaren Auflösungen
            _availableResolutions = new List<Resolution>(Screen.resolutions);

            // Filtere Duplikate (gleiche Breite/Höhe)
            _availableResolutions = FilterUniqueResolutions(_availableResolutions);

            // Finde aktuellen Index
            _currentIndex = FindCurrentResolutionIndex();

            // Button-Listener
            if (btnPrev != null)
                btnPrev.onClick.AddListener(Previous);

            if (btnNext != null)
                btnNext.onClick.AddListener(Next);
        }

        private void Start()
        {
            // Runs after Awake has filled the list, so the label and button states reflect the
            // initial index; with an empty list the label shows the no-resolutions text instead.
            UpdateDisplay();
        }

        // ──────────────── Public Methods ────────────────

        /// <summary>
        /// Vorherige Auflösung
        /// </summary>
        public void Previous()
        {
            // With an empty list both stepping methods do nothing and no event fires.
            if (_availableResolutions.Count == 0) return;

            _currentIndex--;
            // Wraps to the last entry: with three resolutions, Previous from index 0 lands on
            // index 2.
            if (_currentIndex < 0)
                _currentIndex = _availableResolutions.Count - 1;

            UpdateDisplay();
            // Raised only by stepping; SelectResolution changes the index without raising it.
            OnResolutionChanged?.Invoke(_availableResolutions[_currentIndex]);
        }

        /// <summary>
        /// Nächste Auflösung
        /// </summary>
        public void Next()
        {
            if (_availableResolutions.Count == 0) return;

            _currentIndex++;
            // Wraps to the first entry: with three resolutions, Next from index 2 lands on index
            // 0.
            if (_currentIndex >= _availableResolutions.Count)
                _currentIndex = 0;

            UpdateDisplay();
            OnResolutionChanged?.Invoke(_availableResolutions[_currentIndex]);
        }

        /// <summary>
        /// Wendet die aktuelle Auflösung an
        /// </summary>
        public void ApplyResolution()
        {
            if (_currentIndex < 0 || _currentIndex >= _availableResolutions.Count) return;

            Resolution res = _availableResolutions[_currentIndex];
            // Keeps the current Screen.fullScreenMode and uses the refresh rate stored with the
            // entry, which after filtering is the highest one reported for that size.
            Screen.SetResolution(res.width, res.height, Screen.fullScreenMode, res.refreshRateRatio);

            Debug.Log($"[ResolutionStepper] Auflösung angewendet: {res.width}×{res.height} @ {res.refreshRateRatio}Hz");
        }

        /// <summary>
        /// Gibt die aktuelle Auflösung zurück
        /// </summary>
        public Resolution GetCurrentResolution()
        {
            // With an empty list this returns the live screen resolution instead of a list entry.
            if (_currentIndex < 0 || _currentIndex >= _availableResolutions.Count)
                return Screen.currentResolution;

            return _availableResolutions[_currentIndex];
        }

        /// <summary>
        /// Setzt die Auflösung programmatisch (für Settings laden)
        /// </summary>
        public void SelectResolution(int width, int height)
        {
            // Matches on width and height only; if nothing matches, the index and label stay as
            // they were.
            for (int i = 0; i < _availableResolutions.Count; i++)
            {
                if (_availableResolutions[i].width == width && _availableResolutions[i].height == height)
                {
                    _currentIndex = i;
                    UpdateDisplay();
                    return;
                }
            }
        }

        // ──────────────── Private Methods ────────────────

        private void UpdateDisplay()
        {
            if (_availableResolutions.Count == 0)
            {
                if (valueText != null)
                    valueText.text = "Keine Auflösungen";
                return;
            }

            Resolution current = _availableResolutions[_currentIndex];

            // Text aktualisieren
            if (valueText != null)
                valueText.text = $"{current.width} × {current.height}";

            // Button-Interaktivität
            bool hasMultiple = _availableResolutions.Count > 1;

            // Stepping needs at least two entries, so both buttons are disabled for a list of one.
            if (btnPrev != null)
                btnPrev.interactable = hasMultiple;

            if (btnNext != null)
                btnNext.interactable = hasMultiple;
        }

        private int FindCurrentResolutionIndex()
        {
            Resolution current = Screen.currentResolution;

            for (int i = 0; i < _availableResolutions.Count; i++)
            {
                Resolution res = _availableResolutions[i];
                if (res.width == current.width && res.height == current.height)
                {
                    return i;
                }
            }

            return 0; // Fallback: Erste Auflösung
        }

        /// <summary>
        /// Entfernt Duplikate mit gleicher Breite×Höhe (behält die mit der höchsten Bildwiederholrate)
        /// </summary>
        private List<Resolution> FilterUniqueResolutions(List<Resolution> resolutions)
        {
            // The string key records which sizes were already added; unique keeps them in
            // first-seen order.
            List<Resolution> unique = new List<Resolution>();
            HashSet<string> seen = new HashSet<string>();

            foreach (Resolution res in resolutions)
            {
                string key = $"{res.width}x{res.height}";
                if (!seen.Contains(key))
                {
                    seen.Add(key);
                    unique.Add(res);
                }
                else
                {
                    // The key was seen, so an entry of this size is already in unique and
                    // FindIndex finds it. A later duplicate with a higher rate replaces it in
                    // place: 1920×1080 at 60 Hz followed by 1920×1080 at 144 Hz leaves a single
                    // 144 Hz entry at the first one's position.
                    int i = unique.FindIndex(r => r.width == res.width && r.height == res.height);
                    if (res.refreshRateRatio.value > unique[i].refreshRateRatio.value)
                        unique[i] = res;
                }
            }

            return unique;
        }
    }
}
