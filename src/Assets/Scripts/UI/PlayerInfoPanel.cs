/*
 * Shows the player's name, level, hit points and energy from the GameSession singleton as texts
 * and fill bars. It reads every value again when enabled and then on every frame, so the panel
 * follows changes without subscribing to events. Any unassigned text or image reference is
 * skipped.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using BrasaVia.Core;

namespace BrasaVia.UI
{
    /// <summary>
    /// Spieler-Info im combatCanvas: Name, Level, HP und Energie aus der GameSession.
    /// Liest beim Aktivieren neu (PersistentUIManager.RefreshPlayerInfo) und folgt danach den Werten.
    /// </summary>
    public class PlayerInfoPanel : MonoBehaviour
    {
        [Header("Texte")]
        [Tooltip("Spielername")]
        [SerializeField] private TMP_Text nameText;
        [Tooltip("Level (\"Level N\")")]
        [SerializeField] private TMP_Text levelText;
        [Tooltip("HP (\"aktuell / max\")")]
        [SerializeField] private TMP_Text hpText;
        [Tooltip("Energie (\"aktuell / max\")")]
        [SerializeField] private TMP_Text energyText;

        [Header("Balken")]
        [Tooltip("HP-Balken (Filled Image)")]
        [SerializeField] private Image hpFill;
        [Tooltip("Energie-Balken (Filled Image)")]
        [SerializeField] private Image energyFill;

        private void OnEnable()
        {
            Refresh();
        }

        private void Update()
        {
            Refresh();
        }

        private void Refresh()
        {
            GameSession s = GameSession.Instance;
            // Without a session nothing is cleared, so the texts keep their last values.
            if (s == null) return;

            if (nameText != null)   nameText.text   = s.Username;
            if (levelText != null)  levelText.text  = $"Level {s.Level}";
            // Values are truncated to whole numbers for display, e.g. 12.9 of 100 shows as "12 /
            // 100".
            if (hpText != null)     hpText.text     = $"{(int)s.CurrentHP} / {(int)s.MaxHP}";
            if (energyText != null) energyText.text = $"{(int)s.CurrentEnergy} / {(int)s.MaxEnergy}";
            // The max > 0 check avoids dividing by zero, so a MaxHP of 0 shows an empty bar. With
            // 50 of 200 the bar fills to 0.25.
            if (hpFill != null)     hpFill.fillAmount     = s.MaxHP > 0f ? s.CurrentHP / s.MaxHP : 0f;
            if (energyFill != null) energyFill.fillAmount = s.MaxEnergy > 0f ? s.CurrentEnergy / s.MaxEnergy : 0f;
        }
    }
}
