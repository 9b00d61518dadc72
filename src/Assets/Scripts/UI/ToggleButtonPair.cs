/*
 * Presents a bool setting as two buttons, where the button matching the current value gets the
 * active colors. Awake wires each button to SetValue and Start paints the initial state. SetValue
 * is the single path for changes: it ignores an unchanged value, repaints and raises
 * OnValueChanged. The PlayerPrefs helpers store the value as 1 or 0 under a caller-given key.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace BrasaVia.UI
{
    public class ToggleButtonPair : MonoBehaviour
    {
        [Header("Buttons")]
        [Tooltip("Button für OFF-Zustand")]
        public Button btnOff;
        
        [Tooltip("Button für ON-Zustand")]
        public Button btnOn;
        
        [Header("Farben")]
        [Tooltip("Farbe des aktiven Buttons (z.B. Orange)")]
        public Color activeColor = new Color(1f, 0.5f, 0f, 1f); // Orange
        
        [Tooltip("Farbe des inaktiven Buttons (z.B. Grau)")]
        public Color inactiveColor = new Color(0.3f, 0.3f, 0.3f, 1f); // Grau
        
        [Tooltip("Textfarbe des aktiven Buttons")]
        public Color activeTextColor = Color.white;
        
        [Tooltip("Textfarbe des inaktiven Buttons")]
        public Color inactiveTextColor = new Color(0.5f, 0.5f, 0.5f, 1f); // Hellgrau
        
        [Header("Aktueller Wert")]
        [Tooltip("Startwert (false = OFF, true = ON)")]
        public bool value = false;
        
        /// <summary>
        /// Raised only on real changes, so setting the current value again sends nothing.
        /// </summary>
        public event Action<bool> OnValueChanged;
        
        private void Awake()
        {
            // Registriere Button-Callbacks
            if (btnOff != null)
            {
                btnOff.onClick.AddListener(() => SetValue(false));
            }
            
            if (btnOn != null)
            {
                btnOn.onClick.AddListener(() => SetValue(true));
            }
        }
        
        private void Start()
        {
            UpdateVisuals();
        }
        
        public void SetValue(bool newValue)
        {
            // Early return also skips UpdateVisuals, which is safe because Start and every change
            // already painted the current value.
            if (value == newValue) return;
            
            value = newValue;
            UpdateVisuals();
            OnValueChanged?.Invoke(value);
        }
        
        public void LoadFromPlayerPrefs(string key, bool defaultValue = false)
        {
            // A stored 0 or any other value besides 1 reads as false; loading the current value
            // raises no event.
            bool loadedValue = PlayerPrefs.GetInt(key, defaultValue ? 1 : 0) == 1;
            SetValue(loadedValue);
        }
        
        public void SaveToPlayerPrefs(string key)
        {
            PlayerPrefs.SetInt(key, value ? 1 : 0);
            // Save writes all PlayerPrefs to disk now rather than waiting for a normal quit.
            PlayerPrefs.Save();
        }
        
        private void UpdateVisuals()
        {
            // Update btnOff Visuals
            if (btnOff != null)
            {
                Image imgOff = btnOff.GetComponent<Image>();
                if (imgOff != null)
                {
                    // The two buttons mirror each other: value false gives Off the active colors
                    // and On the inactive ones, and value true swaps them.
                    imgOff.color = value ? inactiveColor : activeColor;
                }
                
                TextMeshProUGUI textOff = btnOff.GetComponentInChildren<TextMeshProUGUI>();
                if (textOff != null)
                {
                    textOff.color = value ? inactiveTextColor : activeTextColor;
                }
            }
            
            // Update btnOn Visuals
            if (btnOn != null)
            {
                Image imgOn = btnOn.GetComponent<Image>();
                if (imgOn != null)
                {
                    imgOn.color = value ? activeColor : inactiveColor;
                }
                
                TextMeshProUGUI textOn = btnOn.GetComponentInChildren<TextMeshProUGUI>();
                if (textOn != null)
                {
                    textOn.color = value ? activeTextColor : inactiveTextColor;
                }
            }
        }
    }
}
