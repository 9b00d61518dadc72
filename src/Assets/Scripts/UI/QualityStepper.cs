using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace BrasaVia.UI
{
    /// <summary>
    /// Wiederverwendbarer Stepper für verschiedene Grafikeinstellungen.
    /// Ersetzt Dropdowns durch << Wert >> Navigation mit Buttons.
    /// </summary>
    public class QualityStepper : MonoBehaviour
    {
        [Header("UI Elements")]
        [Tooltip("Button für vorherigen Wert")]
        public Button btnPrev;
        
        [Tooltip("Button für nächsten Wert")]
        public Button btnNext;
        
        [Tooltip("Text-Anzeige für aktuellen Wert")]
        public TextMeshProUGUI valueText;
        
        [Header("Werte")]
        [Tooltip("Liste der verfügbaren Werte (Reihenfolge: schlechteste → beste Qualität)")]
        public List<string> values = new List<string> { "LOW", "MEDIUM", "HIGH", "ULTRA" };
        
        /// <summary>
        /// Clamped in Awake to the valid range. Example: 5 with four values becomes 3.
        /// </summary>
        [Tooltip("Start-Index (0 = erster Wert in der Liste)")]
        public int defaultIndex = 2;
        
        private int _currentIndex;
        
        /// <summary>
        /// Event wird ausgelöst wenn sich der Wert ändert
        /// </summary>
        public event Action<string, int> OnValueChanged;
        
        /// <summary>
        /// Listeners are added before the empty-list check so that values supplied later through
        /// SetValues still work.
        /// </summary>
        void Awake()
        {
            // Event-Handler registrieren (auch ohne Werte: SetValues kann sie später liefern)
            if (btnPrev != null)
                btnPrev.onClick.AddListener(Previous);
            
            if (btnNext != null)
                btnNext.onClick.AddListener(Next);
            
            // Validierung
            if (values.Count == 0)
            {
                Debug.LogError("[QualityStepper] Keine Werte definiert!", this);
                // _currentIndex stays 0 here.
                return;
            }
            
            // Start-Index validieren
            _currentIndex = Mathf.Clamp(defaultIndex, 0, values.Count - 1);
        }
        
        /// <summary>
        /// Only UpdateDisplay waits for Start. Values set earlier through SetValueByIndex or
        /// LoadFromPlayerPrefs are shown at that point.
        /// </summary>
        void Start()
        {
            // WICHTIG: UpdateDisplay erst in Start, NACHDEM andere Awake() Methoden gelaufen sind!
            // Das verhindert Timing-Probleme beim Laden der PlayerPrefs.
            UpdateDisplay();
        }
        
        /// <summary>
        /// Wechselt zum vorherigen Wert (mit Wrap-Around)
        /// </summary>
        public void Previous()
        {
            if (values.Count == 0) return;
            
            // Wraps around. Example: with four values, stepping back from index 0 goes to 3.
            _currentIndex--;
            if (_currentIndex < 0)
                _currentIndex = values.Count - 1;
            
            UpdateDisplay();
            // Only Previous and Next raise the event. The setters and loading change the index
            // without notifying listeners.
            OnValueChanged?.Invoke(values[_currentIndex], _currentIndex);
        }
        
        /// <summary>
        /// Wechselt zum nächsten Wert (mit Wrap-Around)
        /// </summary>
        public void Next()
        {
            if (values.Count == 0) return;
            
            _currentIndex++;
            if (_currentIndex >= values.Count)
                _currentIndex = 0;
            
            UpdateDisplay();
            OnValueChanged?.Invoke(values[_currentIndex], _currentIndex);
        }
        
        /// <summary>
        /// Setzt den aktuellen Wert nach Index
        /// </summary>
        public void SetValueByIndex(int index)
        {
            // Out-of-range indices leave the current value unchanged.
            if (index < 0 || index >= values.Count)
                return;
            
            _currentIndex = index;
            UpdateDisplay();
        }
        
        /// <summary>
        /// Setzt den aktuellen Wert nach String-Wert
        /// </summary>
        public void SetValueByString(string value)
        {
            int index = values.IndexOf(value);
            if (index >= 0)
                SetValueByIndex(index);
        }
        
        /// <summary>
        /// Gibt den aktuellen ausgewählten Wert zurück
        /// </summary>
        public string GetCurrentValue()
        {
            if (_currentIndex >= 0 && _currentIndex < values.Count)
                return values[_currentIndex];
            // Falls back to the first value, or to "" when the list is empty.
            return values.Count > 0 ? values[0] : "";
        }
        
        /// <summary>
        /// Gibt den aktuellen Index zurück
        /// </summary>
        public int GetCurrentIndex()
        {
            return _currentIndex;
        }
        
        /// <summary>
        /// Setzt neue Werte (z.B. für Resolution mit vielen Optionen)
        /// </summary>
        public void SetValues(string[] newValues)
        {
            values = new List<string>(newValues);
            // Keeps the index inside the new list. Example: index 5 with 3 new values becomes 2.
            // An empty list gives 0 and the display shows "N/A".
            _currentIndex = Mathf.Clamp(_currentIndex, 0, Mathf.Max(0, values.Count - 1));
            UpdateDisplay();
        }
        
        /// <summary>
        /// Lädt Wert aus PlayerPrefs (für Resolution)
        /// </summary>
        public void LoadFromPlayerPrefs(string key, int fallbackIndex = -1)
        {
            if (fallbackIndex < 0)
                fallbackIndex = defaultIndex;
            
            // An invalid saved index is ignored by SetValueByIndex, so the current value is kept.
            int savedIndex = PlayerPrefs.GetInt(key, fallbackIndex);
            SetValueByIndex(savedIndex);
        }
        
        /// <summary>
        /// Speichert aktuellen Wert in PlayerPrefs
        /// </summary>
        public void SaveToPlayerPrefs(string key)
        {
            // Stores the index, not the text, so reordering values changes which entry a saved
            // preference points to.
            PlayerPrefs.SetInt(key, _currentIndex);
            PlayerPrefs.Save();
        }
        
        /// <summary>
        /// Aktualisiert die Text-Anzeige und Button-Interaktivität
        /// </summary>
        private void UpdateDisplay()
        {
            if (values.Count == 0)
            {
                if (valueText != null)
                    valueText.text = "N/A";
                return;
            }
            
            // Text aktualisieren
            if (valueText != null)
                valueText.text = values[_currentIndex];
            
            // Buttons nur aktivieren wenn mehr als 1 Wert vorhanden
            bool hasMoreThanOne = values.Count > 1;
            
            // With a single value both buttons are disabled, since wrapping would only select the
            // same value again.
            if (btnPrev != null)
                btnPrev.interactable = hasMoreThanOne;
            
            if (btnNext != null)
                btnNext.interactable = hasMoreThanOne;
        }
    }
}
