/*
 * Shows a level-up notice that removes itself: Spawn instantiates the prefab under a canvas and
 * calls Init, which fills the optional text fields, wires the OK button and starts a real-time
 * countdown. The popup ends by destroying its own GameObject, either when the countdown runs out
 * or when OK is pressed, so a new instance is spawned for each level-up.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrasaVia.UI
{
    /// <summary>
    /// Level-Up-Popup: zeigt erreichtes Level, Rang-Label, Belohnung und Freischaltungen.
    /// Auto-schließt nach autoCloseSecs Sekunden oder per OK-Button.
    /// </summary>
    public class LevelUpPopup : MonoBehaviour
    {
        // ----------------------------------------------------------------
        // Inspector-Referenzen (alle optional, LevelUpPopup handhabt null)
        // ----------------------------------------------------------------
        [Header("UI References")]
        [SerializeField] private TextMeshProUGUI levelText;
        [SerializeField] private TextMeshProUGUI labelText;
        [SerializeField] private TextMeshProUGUI rewardsText;
        [SerializeField] private TextMeshProUGUI unlockText;
        /// <summary>
        /// Shows the seconds left; hidden when auto-close is off.
        /// </summary>
        [SerializeField] private TextMeshProUGUI timerText;
        [SerializeField] private Button okButton;

        /// <summary>
        /// Values of zero or below disable the countdown, leaving the OK button as the only way to
        /// close.
        /// </summary>
        [Header("Auto-Close")]
        [Tooltip("0 = kein Auto-Close, nur per OK-Button schließbar")]
        [SerializeField] private float autoCloseSecs = 10f;

        // ----------------------------------------------------------------
        // Statische Factory
        // ----------------------------------------------------------------

        /// <summary>
        /// Instanziiert das Prefab als Kind des Overlay-Canvas in PersistentUIManager.
        /// Falls kein Canvas gefunden wird, Warning + null.
        /// </summary>
        public static LevelUpPopup Spawn(
            GameObject prefab,
            int fromLevel,
            int toLevel,
            long rewardCredits,
            string unlockKey,
            string rankLabel)
        {
            // Overlay-Canvas aus PersistentUIManager (bevorzugt)
            Canvas canvas = PersistentUIManager.Instance?.notificationsCanvas;
            // notificationsCanvas from PersistentUIManager is preferred; otherwise whichever
            // Canvas FindAnyObjectByType returns is used.
            if (canvas == null)
                canvas = Object.FindAnyObjectByType<Canvas>();  // Fallback

            if (canvas == null)
            {
                Debug.LogWarning("[LevelUpPopup] Kein Canvas gefunden — Popup kann nicht spawnen.");
                return null;
            }

            // worldPositionStays false keeps the prefab's local layout relative to the canvas.
            GameObject go = Object.Instantiate(prefab, canvas.transform, false);
            var popup = go.GetComponent<LevelUpPopup>();

            // A prefab without the component is destroyed at once so no stray object stays under
            // the canvas.
            if (popup == null)
            {
                Debug.LogError("[LevelUpPopup] Prefab hat keine LevelUpPopup-Komponente!");
                Object.Destroy(go);
                return null;
            }

            // Init wires the OK button and starts the countdown, so an instance created without it
            // has neither.
            popup.Init(fromLevel, toLevel, rewardCredits, unlockKey, rankLabel);
            return popup;
        }

        // ----------------------------------------------------------------
        // Initialisierung
        // ----------------------------------------------------------------
        public void Init(int fromLevel, int toLevel, long rewardCredits, string unlockKey, string rankLabel)
        {
            // ── UI-Texte befüllen ─────────────────────────────────────────
            if (levelText != null)
                levelText.text = $"Level {toLevel}";

            // The rank line is hidden when rankLabel is null or empty.
            if (labelText != null)
            {
                labelText.text = rankLabel;
                labelText.gameObject.SetActive(!string.IsNullOrEmpty(rankLabel));
            }

            // N0 groups digits by the current culture, so 1500 becomes "+1,500 Credits" in English
            // cultures; zero or negative rewards leave the text empty.
            if (rewardsText != null)
                rewardsText.text = rewardCredits > 0
                    ? $"+{rewardCredits:N0} Credits"
                    : "";

            // Unknown keys are shown as the raw key; a null or empty key hides the line.
            if (unlockText != null)
            {
                unlockText.text = GetUnlockDescription(unlockKey);
                unlockText.gameObject.SetActive(!string.IsNullOrEmpty(unlockKey));
            }

            // OK-Button
            if (okButton != null)
                okButton.onClick.AddListener(Close);

            // Auto-Close starten (falls aktiviert)
            if (autoCloseSecs > 0f)
                StartCoroutine(AutoCloseRoutine());
            else if (timerText != null)
                timerText.gameObject.SetActive(false);
        }

        // ── Auto-Close Coroutine ──────────────────────────────────────────
        private IEnumerator AutoCloseRoutine()
        {
            // Waits in real time, so a zero time scale does not hold the popup open. Each step is
            // 0.5 s: with 10 s the label shows (10s) twice, then (9s), and Close runs after 20
            // steps; 3.2 s takes 7 steps, about 3.5 s, since the loop runs until remaining drops
            // to zero or below.
            float remaining = autoCloseSecs;
            while (remaining > 0f)
            {
                if (timerText != null)
                    timerText.text = $"({Mathf.CeilToInt(remaining)}s)";

                yield return new WaitForSecondsRealtime(0.5f);
                remaining -= 0.5f;
            }
            Close();
        }

        // ── Schließen ─────────────────────────────────────────────────────
        private void Close()
        {
            // The countdown is stopped first because Destroy only takes effect at the end of the
            // frame.
            StopAllCoroutines();
            Destroy(gameObject);
        }

        // ----------------------------------------------------------------
        // Unlock-Beschreibungen
        // ----------------------------------------------------------------
        private static string GetUnlockDescription(string key)
        {
            // A null key matches no case and falls to default, which returns null.
            switch (key)
            {
                case "escort_ships":     return "Escort-Schiffe freigeschaltet";
                case "pvp_zones":        return "PvP-Sektoren freigeschaltet";
                case "line_ships":       return "Line-Schiffe freigeschaltet";
                case "planetary_miner":  return "Planetary Miner Modul freigeschaltet";
                case "capital_ships_t1": return "Capital-Schiffe Tier 1 freigeschaltet";
                case "faction_war":      return "Fraktionskrieg freigeschaltet";
                case "capital_ships_t2": return "Capital-Schiffe Tier 2 freigeschaltet";
                default:                 return key;
            }
        }
    }
}
