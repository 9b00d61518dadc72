/*
 * Fills one mission list row from one of three data kinds: a daily mission, an active mission or
 * an available mission. Each Setup method sets the title, description, progress, reward line,
 * status label and background color, and decides whether the single button is shown and what it
 * does. Every write is skipped when its UI reference is unassigned, so a prefab missing some
 * children still works. The owning panel passes a callback that receives the mission id and this
 * row, then later calls SetInteractable and MarkClaimed or MarkAccepted to show the server's reply
 * without rebuilding the row.
 */
using System;
using System.Collections.Generic;
using TMPro;
using BrasaVia.Network;
using static BrasaVia.Network.BackendAPI;
using BrasaVia.Core;
using UnityEngine;
using UnityEngine.UI;

namespace BrasaVia.UI {
    /// <summary>
    /// MissionEntryUI – Ein einzelner Eintrag im Missionspanel.
    /// Prefab-Struktur:
    /// [Panel] Root
    ///   ├── HeaderRow
    ///   │   ├── TitleText
    ///   │   └── StatusText
    ///   ├── DescriptionText
    ///   ├── ProgressRow (Daily/Active)
    ///   │   ├── ProgressBar (Image + Slider)
    ///   │   └── ProgressText
    ///   ├── RewardText
    ///   └── ClaimButton / AcceptButton (aktiviert je nach Modus)
    /// </summary>
    public class MissionEntryUI : UnityEngine.MonoBehaviour {

        [Header("Texte")]
        public TMPro.TextMeshProUGUI titleText;
        public TMPro.TextMeshProUGUI descriptionText;
        public TMPro.TextMeshProUGUI progressText;
        public TMPro.TextMeshProUGUI rewardText;
        public TMPro.TextMeshProUGUI statusText;

        [Header("Fortschritt")]
        public UnityEngine.UI.Slider progressBar;

        [Header("Interaktion")]
        public UnityEngine.UI.Button claimButton;
        public TMPro.TextMeshProUGUI claimButtonLabel;

        [Header("Kategorie-Farben")]
        public UnityEngine.UI.Image backgroundImage;
        /// <summary>
        /// Background tints per state, semi-transparent by default (alpha 0.85) and adjustable in
        /// the Inspector. Combat color applies when a daily mission's category is "combat" or an
        /// active or available mission's type is "kill"; every other value gets the non-combat
        /// color.
        /// </summary>
        public UnityEngine.Color combatColor = new UnityEngine.Color(0.55f, 0.12f, 0.12f, 0.85f);
        public UnityEngine.Color nonCombatColor = new UnityEngine.Color(0.12f, 0.35f, 0.55f, 0.85f);
        public UnityEngine.Color completedColor = new UnityEngine.Color(0.1f, 0.45f, 0.15f, 0.85f);
        public UnityEngine.Color claimedColor = new UnityEngine.Color(0.2f, 0.2f, 0.25f, 0.85f);

        /// <summary>
        /// Kept from SetupDaily so the claim listener reads them when clicked rather than when set
        /// up; a later SetupDaily on the same row replaces both.
        /// </summary>
        private int _dailyMissionId;
        private System.Action<int, MissionEntryUI> _onClaim;

        // ────────────── DAILY MISSION ──────────────

        public void SetupDaily(DailyMissionDto dto, System.Action<int, MissionEntryUI> onClaim) {
            _dailyMissionId = dto.id;
            _onClaim = onClaim;

            if (titleText != null) titleText.text = dto.title;
            if (descriptionText != null) descriptionText.text = dto.description;

            // Slider ratio with a guard against a zero target: progress 3 of target 5 gives 0.6,
            // and target 0 gives 0 instead of a division by zero.
            float progress = dto.targetCount > 0 ? (float)dto.progress / dto.targetCount : 0f;
            if (progressBar != null) progressBar.value = progress;
            if (progressText != null) progressText.text = $"{dto.progress} / {dto.targetCount}";

            if (rewardText != null) {
                var parts = new System.Collections.Generic.List<string>();
                // Each reward part is added only when positive and is formatted with thousands
                // grouping in the current culture, e.g. 1500 credits and 250 XP become "1,500 Cr •
                // 250 XP" under English formatting; all zero leaves the text empty.
                if (dto.rewardCredits > 0) parts.Add($"{dto.rewardCredits:N0} Cr");
                if (dto.rewardXp > 0) parts.Add($"{dto.rewardXp:N0} XP");
                if (dto.rewardTylonit > 0) parts.Add($"{dto.rewardTylonit:N0} Tyl.");
                rewardText.text = parts.Count > 0 ? string.Join(" • ", parts) : "";
            }

            // Exact string matches; any other status, including null, is treated as still active.
            bool claimed = dto.status == "claimed";
            bool completed = dto.status == "completed";

            if (statusText != null)
                statusText.text = claimed ? "Beansprucht" : completed ? "Abgeschlossen" : "Aktiv";

            if (backgroundImage != null) {
                // Precedence is claimed, then completed, then the category color.
                if (claimed)
                    backgroundImage.color = claimedColor;
                else if (completed)
                    backgroundImage.color = completedColor;
                else
                    backgroundImage.color = dto.category == "combat" ? combatColor : nonCombatColor;
            }

            if (claimButton != null) {
                // Only completed missions show the button. Old listeners are removed first so
                // setting up the same row again does not stack handlers and fire the callback
                // several times per click.
                claimButton.gameObject.SetActive(completed);
                if (completed) {
                    claimButton.onClick.RemoveAllListeners();
                    claimButton.onClick.AddListener(() => _onClaim?.Invoke(_dailyMissionId, this));
                    if (claimButtonLabel != null) claimButtonLabel.text = "Abholen";
                }
            }
        }

        // ────────────── ACTIVE MISSION ──────────────

        public void SetupActive(ActiveMissionDto dto) {
            if (titleText != null) titleText.text = dto.name;
            if (descriptionText != null) descriptionText.text = dto.description;

            // Sums targets and capped progress over all objectives so an overshooting objective
            // cannot inflate the total: objectives at 5 of 3 and 1 of 4 give 3 + 1 = 4 done of 7,
            // about 0.57. A null or empty list gives total 0, an empty bar and empty text.
            int total = 0, done = 0;
            if (dto.objectives != null) {
                foreach (var obj in dto.objectives) {
                    total += obj.target_count;
                    done += Mathf.Min(obj.progress, obj.target_count);
                }
            }
            float progress = total > 0 ? (float)done / total : 0f;
            if (progressBar != null) progressBar.value = progress;
            if (progressText != null) progressText.text = total > 0 ? $"{done} / {total}" : "";

            if (rewardText != null) {
                var parts = new System.Collections.Generic.List<string>();
                if (dto.reward_credits > 0) parts.Add($"{dto.reward_credits:N0} Cr");
                if (dto.reward_xp > 0) parts.Add($"{dto.reward_xp:N0} XP");
                rewardText.text = parts.Count > 0 ? string.Join(" • ", parts) : "";
            }

            if (statusText != null) statusText.text = "Aktiv";
            if (backgroundImage != null) backgroundImage.color = dto.mission_type == "kill" ? combatColor : nonCombatColor;
            // Active missions have nothing to claim or accept here, so the button is hidden.
            if (claimButton != null) claimButton.gameObject.SetActive(false);
        }

        // ────────────── VERFÜGBARE MISSION ──────────────

        public void SetupAvailable(AvailableMissionDto dto, System.Action<int, MissionEntryUI> onAccept) {
            if (titleText != null) titleText.text = dto.name;
            if (descriptionText != null) descriptionText.text = dto.description;
            // Available missions have no progress yet, so the bar and count are hidden instead of
            // set to zero.
            if (progressBar != null) progressBar.gameObject.SetActive(false);
            if (progressText != null) progressText.gameObject.SetActive(false);

            if (rewardText != null) {
                var parts = new System.Collections.Generic.List<string>();
                if (dto.reward_credits > 0) parts.Add($"{dto.reward_credits:N0} Cr");
                if (dto.reward_xp > 0) parts.Add($"{dto.reward_xp:N0} XP");
                rewardText.text = parts.Count > 0 ? string.Join(" • ", parts) : "";
            }

            if (statusText != null) statusText.text = $"Min. Level {dto.min_level}";
            if (backgroundImage != null) backgroundImage.color = dto.mission_type == "kill" ? combatColor : nonCombatColor;

            if (claimButton != null) {
                // The label is set each time because the same button serves both claiming and
                // accepting. The listener captures this call's dto and onAccept directly instead
                // of the fields SetupDaily uses.
                claimButton.gameObject.SetActive(true);
                if (claimButtonLabel != null) claimButtonLabel.text = "Annehmen";
                claimButton.onClick.RemoveAllListeners();
                claimButton.onClick.AddListener(() => onAccept?.Invoke(dto.id, this));
            }
        }

        /// <summary>
        /// Lets the panel block repeat clicks while a request for this row is pending.
        /// </summary>
        public void SetInteractable(bool interactable) {
            if (claimButton != null) claimButton.interactable = interactable;
        }

        /// <summary>
        /// Applied after a successful claim; hiding the button stops this row from requesting the
        /// reward again, and the bar is shown full.
        /// </summary>
        public void MarkClaimed() {
            if (statusText != null) statusText.text = "Beansprucht";
            if (backgroundImage != null) backgroundImage.color = claimedColor;
            if (claimButton != null) claimButton.gameObject.SetActive(false);
            if (progressBar != null) progressBar.value = 1f;
        }

        /// <summary>
        /// Applied after a successful accept; the button is hidden so the mission cannot be
        /// accepted twice from this row.
        /// </summary>
        public void MarkAccepted() {
            if (statusText != null) statusText.text = "Aktiv";
            if (backgroundImage != null) backgroundImage.color = nonCombatColor;
            if (claimButton != null) claimButton.gameObject.SetActive(false);
        }
    }
}
