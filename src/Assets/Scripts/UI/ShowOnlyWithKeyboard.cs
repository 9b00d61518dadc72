/*
 * Keeps a GameObject visible only while the input detector reports keyboard and mouse, toggling it
 * on each device-change event and leaving it visible when no detector exists.
 */
using UnityEngine;
using BrasaVia.Input;

namespace BrasaVia.UI
{
    /// <summary>
    /// Zeigt/versteckt ein GameObject basierend auf Keyboard-Detection (umgekehrt zu ShowOnlyWithGamepad)
    /// Nützlich für Tastatur-spezifische Hints/Prompts
    /// </summary>
    public class ShowOnlyWithKeyboard : MonoBehaviour
    {
        [Header("Settings")]
        [Tooltip("Soll das GameObject initial sichtbar sein? (true = sichtbar bis Gamepad erkannt)")]
        [SerializeField] private bool showOnStart = true;
        
        [Tooltip("Debug-Logs anzeigen?")]
        [SerializeField] private bool showDebugLogs = false;
        
        private void Start()
        {
            // Initial state
            if (showOnStart)
            {
                // When the detector exists, the update below overrides this right away with the
                // actual device.
                UpdateVisibility(InputDeviceDetector.InputDevice.KeyboardMouse);
            }
            
            // Subscribe to device changes
            if (InputDeviceDetector.Instance != null)
            {
                // Start runs only once the GameObject has been active, so an object that begins
                // inactive in the scene never subscribes.
                InputDeviceDetector.Instance.onDeviceChanged.AddListener(OnInputDeviceChanged);
                
                // Initial update mit aktuellem Zustand
                UpdateVisibility(InputDeviceDetector.Instance.CurrentDevice);
            }
            else
            {
                // Fallback: InputDeviceDetector nicht gefunden
                if (showDebugLogs)
                {
                    Debug.LogWarning("[ShowOnlyWithKeyboard] InputDeviceDetector nicht gefunden! GameObject '" + gameObject.name + "' bleibt sichtbar.");
                }
                // Without a detector the object is shown whatever showOnStart says.
                gameObject.SetActive(true);
            }
        }
        
        /// <summary>
        /// Unsubscribing on destroy rather than on disable keeps the listener alive while this
        /// script has deactivated its own GameObject; otherwise it could never reappear.
        /// </summary>
        private void OnDestroy()
        {
            // Unsubscribe
            if (InputDeviceDetector.Instance != null)
            {
                InputDeviceDetector.Instance.onDeviceChanged.RemoveListener(OnInputDeviceChanged);
            }
        }
        
        /// <summary>
        /// Wird aufgerufen wenn Input-Device wechselt
        /// </summary>
        private void OnInputDeviceChanged(InputDeviceDetector.InputDevice device)
        {
            UpdateVisibility(device);
        }
        
        /// <summary>
        /// Aktualisiert Sichtbarkeit basierend auf Device (umgekehrt zu Gamepad)
        /// </summary>
        private void UpdateVisibility(InputDeviceDetector.InputDevice device)
        {
            // Only KeyboardMouse shows the object; Gamepad and any other value hide it.
            bool shouldShow = device == InputDeviceDetector.InputDevice.KeyboardMouse;
            
            // SetActive and the log run only on an actual change in visibility.
            if (gameObject.activeSelf != shouldShow)
            {
                gameObject.SetActive(shouldShow);
                
                if (showDebugLogs)
                {
                    Debug.Log($"[ShowOnlyWithKeyboard] '{gameObject.name}' → {(shouldShow ? "VISIBLE" : "HIDDEN")} (Device: {device})");
                }
            }
        }
    }
}
