using UnityEngine;
using TMPro;

namespace BrasaVia.UI
{
    /// <summary>
    /// Death Screen UI Manager.
    /// Zeigt "YOU DIED" Nachricht bei Spieler-Tod an.
    /// 
    /// USAGE:
    /// 1. GameObject "DeathScreen" mit diesem Script im UI Canvas erstellen
    /// 2. Panel mit TextMeshProUGUI "DeathText" als Child erstellen
    /// 3. Panel initial auf inactive setzen
    /// 4. Wird von PlayerDeathHandler aktiviert/deaktiviert
    /// </summary>
    public class PlayerDeathScreen : MonoBehaviour
    {
        [Header("UI Elemente")]
        [SerializeField] private GameObject panel;
        [SerializeField] private TextMeshProUGUI titleText;
        [SerializeField] private TextMeshProUGUI messageText;
        [SerializeField] private TextMeshProUGUI penaltyText;
        [SerializeField] private UnityEngine.UI.Image fadeOverlay;

        [Header("Settings")]
        [SerializeField] private float fadeInDuration = 0.5f;
        [SerializeField] private Color fadeColor = new Color(0f, 0f, 0f, 0.8f);

        private CanvasGroup _canvasGroup;

        void Awake()
        {
            if (panel != null)
            {
                panel.SetActive(false);
            }

            // CanvasGroup für Fade-Animation
            _canvasGroup = GetComponent<CanvasGroup>();
            // A CanvasGroup on this object takes precedence. Otherwise one is added to the panel,
            // so the fade then affects only the panel. Without a panel there is no CanvasGroup and
            // no fade.
            if (_canvasGroup == null && panel != null)
            {
                _canvasGroup = panel.AddComponent<CanvasGroup>();
            }
        }

        /// <summary>
        /// Zeigt den Death Screen an.
        /// Wird von PlayerDeathHandler aufgerufen.
        /// </summary>
        /// <param name="deathReason">Optional: Grund für Tod (z.B. "Killed by Pirate", "Astroid Collision")</param>
        public void Show(string deathReason = "Dein Schiff wurde zerstört")
        {
            if (panel == null)
            {
                return;
            }

            // The panel is activated before the fade starts so that the text set below is visible
            // as it fades in.
            panel.SetActive(true);

            // Title-Text
            if (titleText != null)
            {
                titleText.text = "☠ SCHIFF ZERSTÖRT ☠";
            }

            // Message-Text (Custom Reason)
            if (messageText != null)
            {
                messageText.text = deathReason;
            }

            // Penalty-Info (optional)
            var session = Core.GameSession.Instance;
            if (session != null && penaltyText != null)
            {
                // This is 10 % of the current credits, rounded, and it is only shown here. For
                // example, 1234 credits gives 123.4, shown as -123.
                int creditsLost = Mathf.RoundToInt(session.Credits * 0.1f);
                penaltyText.text = $"Credits verloren: -{creditsLost:N0} ₡\n\nRespawn in 3 Sekunden...";
            }

            // Fade-In Animation
            if (_canvasGroup != null)
            {
                // Alpha is reset to 0 so every Show fades in from fully transparent.
                _canvasGroup.alpha = 0f;
                StartCoroutine(FadeIn());
            }

            Debug.Log("[PlayerDeathScreen] Death Screen angezeigt.");
        }

        /// <summary>
        /// Versteckt den Death Screen.
        /// </summary>
        public void Hide()
        {
            if (panel != null)
            {
                panel.SetActive(false);
            }

            Debug.Log("[PlayerDeathScreen] Death Screen versteckt.");
        }

        private System.Collections.IEnumerator FadeIn()
        {
            if (_canvasGroup == null)
            {
                yield break;
            }

            float elapsed = 0f;
            // If fadeInDuration is 0 or less, the loop is skipped and alpha jumps straight to 1.
            // The fade uses Time.deltaTime, so it follows Time.timeScale.
            while (elapsed < fadeInDuration)
            {
                elapsed += Time.deltaTime;
                // On the last step elapsed / fadeInDuration can exceed 1. Lerp clamps the result
                // to 1.
                _canvasGroup.alpha = Mathf.Lerp(0f, 1f, elapsed / fadeInDuration);
                yield return null;
            }

            _canvasGroup.alpha = 1f;
        }
    }
}
