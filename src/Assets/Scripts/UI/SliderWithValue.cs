/*
 * Shows a slider's value in a formatted label and passes every slider change on through
 * OnValueChanged. Awake copies the range and default into the slider before hooking its change
 * event, after which user drags, SetValue and LoadFromPlayerPrefs all go through the same handler
 * that refreshes the label and raises the event.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace BrasaVia.UI
{
    /// <summary>
    /// Slider mit Wert-Anzeige links davon (z.B. Volume Slider)
    /// </summary>
    public class SliderWithValue : MonoBehaviour
    {
        [Header("UI Elements")]
        [Tooltip("Der Slider (Unity UI Slider)")]
        public Slider slider;

        [Tooltip("Text-Anzeige für den aktuellen Wert (links vom Slider)")]
        public TextMeshProUGUI valueText;

        /// <summary>
        /// Copied into the slider only in Awake; later changes here do not alter its limits.
        /// </summary>
        [Header("Werte-Bereich")]
        [Tooltip("Minimum-Wert des Sliders")]
        public float minValue = 0f;

        [Tooltip("Maximum-Wert des Sliders")]
        public float maxValue = 100f;

        [Tooltip("Start-Wert")]
        public float defaultValue = 100f;

        [Tooltip("Ganze Zahlen statt Dezimalzahlen (z.B. für Volume 0-100)")]
        public bool wholeNumbers = true;

        /// <summary>
        /// Read only when wholeNumbers is false: 75.46 with one place shows as 75.5, with zero
        /// places as 75.
        /// </summary>
        [Tooltip("Dezimalstellen wenn wholeNumbers = false (z.B. 1 für '75.5')")]
        public int decimalPlaces = 0;

        /// <summary>
        /// {0} is replaced by the formatted number, so {0}% turns 75 into 75%.
        /// </summary>
        [Header("Anzeige-Format")]
        [Tooltip("Format-String für die Anzeige (z.B. '{0}' für '75' oder '{0}%' für '75%')")]
        public string displayFormat = "{0}";

        // ──────────────── Events ────────────────

        public event System.Action<float> OnValueChanged;

        // ──────────────── Lifecycle ────────────────

        private void Awake()
        {
            if (slider == null)
            {
                Debug.LogError("[SliderWithValue] Slider nicht zugewiesen!", this);
                return;
            }

            // Slider-Event abonnieren
            slider.minValue = minValue;
            slider.maxValue = maxValue;
            slider.wholeNumbers = wholeNumbers;
            // Set before the listener is added, so the default does not raise OnValueChanged.
            slider.value = defaultValue;

            slider.onValueChanged.AddListener(OnSliderValueChanged);
        }

        private void Start()
        {
            UpdateDisplay();
        }

        private void OnDestroy()
        {
            if (slider != null)
            {
                slider.onValueChanged.RemoveListener(OnSliderValueChanged);
            }
        }

        // ──────────────── Public Methods ────────────────

        /// <summary>
        /// Setzt den Slider-Wert programmatisch
        /// </summary>
        public void SetValue(float value)
        {
            if (slider != null)
            {
                // Not clamped here; the slider keeps the value within its own minimum and maximum.
                slider.value = value;
            }
        }

        /// <summary>
        /// Gibt den aktuellen Wert zurueck
        /// </summary>
        public float GetValue()
        {
            return slider != null ? slider.value : defaultValue;
        }

        /// <summary>
        /// Laedt Wert aus PlayerPrefs
        /// </summary>
        public void LoadFromPlayerPrefs(string key, float fallbackDefault = -1f)
        {
            // A negative fallback means none was given, so defaultValue is used; a real negative
            // fallback cannot be passed this way.
            if (fallbackDefault < 0f) fallbackDefault = defaultValue;

            float savedValue = PlayerPrefs.GetFloat(key, fallbackDefault);
            SetValue(savedValue);
        }

        /// <summary>
        /// Speichert Wert in PlayerPrefs
        /// </summary>
        public void SaveToPlayerPrefs(string key)
        {
            PlayerPrefs.SetFloat(key, GetValue());
            PlayerPrefs.Save();
        }

        // ──────────────── Private Methods ────────────────

        private void OnSliderValueChanged(float value)
        {
            // Runs for user input and for values set from code alike.
            UpdateDisplay();
            OnValueChanged?.Invoke(value);
        }

        private void UpdateDisplay()
        {
            // Without a label there is nothing to refresh; the caller still raises the event.
            if (valueText == null) return;

            // Wert formatieren
            float currentValue = slider.value;
            string displayString;

            if (wholeNumbers)
            {
                displayString = Mathf.RoundToInt(currentValue).ToString();
            }
            else
            {
                displayString = currentValue.ToString($"F{decimalPlaces}");
            }

            // Mit Format anzeigen
            valueText.text = string.Format(displayFormat, displayString);
        }
    }
}
