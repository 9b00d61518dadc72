/*
 * Shows the player's group as one prefab entry per member with name, level, health and energy bars
 * and distance. Start locates the player through the MouseSteering component and hides the panel
 * when the session has no members; otherwise it builds the entries. Each entry caches its child
 * components by name once. Update then refreshes only the bars and distance every updateInterval
 * seconds from the live member objects. RefreshGroupMembers rebuilds the whole list and shows or
 * hides the panel after membership changes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using BrasaVia.Core;
using BrasaVia.Weapons;

namespace BrasaVia.UI
{
    /// <summary>
    /// Gruppen-Panel im Game
    /// Zeigt Gruppen-Mitglieder mit Health, Level, Distanz
    /// </summary>
    public class GroupPanel : MonoBehaviour
    {
        #region Inspector Fields

        [Header("UI References")]
        [Tooltip("ScrollRect für Gruppen-Mitglieder")]
        public ScrollRect groupScrollRect;

        [Tooltip("Container für Gruppen-Member (Grid Layout Group mit 2 Spalten)")]
        public Transform groupMembersContainer;

        [Tooltip("Prefab für einzelnen Gruppen-Member-Eintrag")]
        public GameObject groupMemberPrefab;

        [Header("Settings")]
        [Tooltip("Update-Frequenz für Health/Distanz (Sekunden)")]
        public float updateInterval = 0.5f;

        #endregion

        #region Private Fields

        /// <summary>
        /// Rebuilt as a whole by RefreshGroupMembers; entries follow the session's member order.
        /// </summary>
        private List<GroupMemberEntry> _memberEntries = new List<GroupMemberEntry>();
        /// <summary>
        /// Starts at 0, so the first refresh usually happens on the first Update.
        /// </summary>
        private float _lastUpdateTime;
        /// <summary>
        /// Stays null if no MouseSteering exists, and then distances are never written.
        /// </summary>
        private Transform _playerTransform;

        #endregion

        #region Unity Lifecycle

        /// <summary>
        /// With no GameSession the hide check is skipped and RefreshGroupMembers returns early,
        /// leaving the panel visible but empty.
        /// </summary>
        private void Start()
        {            
            // Finde Player
            MouseSteering steering = FindFirstObjectByType<MouseSteering>();
            if (steering != null)
            {
                _playerTransform = steering.transform;
            }

            // Nur anzeigen wenn Gruppen-Mitglieder existieren
            if (GameSession.Instance != null && GameSession.Instance.CurrentGroupMembers.Count == 0)
            {
                // Start does not run again, so only a later RefreshGroupMembers call can show the
                // panel.
                gameObject.SetActive(false);
                return;
            }

            RefreshGroupMembers();
        }

        private void Update()
        {
            // Periodisches Update (Health, Distanz)
            if (Time.time - _lastUpdateTime >= updateInterval)
            {
                UpdateMemberStats();
                // Set to the current time rather than advanced by the interval, so refreshes drift
                // slightly with frame length.
                _lastUpdateTime = Time.time;
            }
        }

        #endregion

        #region Public API

        /// <summary>Aktualisiert die Gruppen-Mitglieder-Liste</summary>
        public void RefreshGroupMembers()
        {
            // Zerstöre alte Einträge
            foreach (var entry in _memberEntries)
            {
                if (entry.entryObject != null)
                {
                    // Destroy takes effect at frame end, but clearing the list right after stops
                    // any further updates to these entries.
                    Destroy(entry.entryObject);
                }
            }
            _memberEntries.Clear();

            if (GameSession.Instance == null)
            {
                return;
            }

            var members = GameSession.Instance.CurrentGroupMembers;
            
            // Keine Mitglieder → Ausblenden
            if (members.Count == 0)
            {
                gameObject.SetActive(false);
                return;
            }

            // Also re-shows a panel that was hidden by Start or an earlier empty refresh.
            gameObject.SetActive(true);

            // Erstelle neue Einträge
            foreach (var member in members)
            {
                CreateMemberEntry(member);
            }
        }

        #endregion

        #region Member Entry Creation

        private void CreateMemberEntry(GameSession.GroupMember member)
        {
            if (groupMemberPrefab == null || groupMembersContainer == null)
            {
                return;
            }

            // Parented to the container, whose layout group positions the new entry.
            GameObject entryObj = Instantiate(groupMemberPrefab, groupMembersContainer);

            // Each part is looked up by its exact child name; a missing child leaves that field
            // null and its update is skipped.
            var entry = new GroupMemberEntry
            {
                member = member,
                entryObject = entryObj,
                nameText = entryObj.transform.Find("NameText")?.GetComponent<TextMeshProUGUI>(),
                levelText = entryObj.transform.Find("LevelText")?.GetComponent<TextMeshProUGUI>(),
                healthBar = entryObj.transform.Find("HealthBar")?.GetComponent<Image>(),
                energyBar = entryObj.transform.Find("EnergyBar")?.GetComponent<Image>(),
                distanceText = entryObj.transform.Find("DistanceText")?.GetComponent<TextMeshProUGUI>()
            };

            // Setze statische Daten
            if (entry.nameText != null)
            {
                entry.nameText.text = member.PlayerName;
            }

            if (entry.levelText != null)
            {
                entry.levelText.text = $"Lv.{member.Level}";
            }

            _memberEntries.Add(entry);
        }

        #endregion

        #region Periodic Updates

        private void UpdateMemberStats()
        {
            foreach (var entry in _memberEntries)
            {
                if (entry.member == null || entry.entryObject == null)
                {
                    continue;
                }

                // Update Health Bar
                if (entry.healthBar != null)
                {
                    // The float cast avoids integer division: 30 / 120 gives 0.25 fill; MaxHealth
                    // 0 yields infinity or NaN instead of an exception.
                    float healthPercent = (float)entry.member.CurrentHealth / entry.member.MaxHealth;
                    entry.healthBar.fillAmount = healthPercent;
                }

                // Update Energy Bar
                if (entry.energyBar != null)
                {
                    // Same ratio as health, from the energy values.
                    float energyPercent = (float)entry.member.CurrentEnergy / entry.member.MaxEnergy;
                    entry.energyBar.fillAmount = energyPercent;
                }

                // Update Distanz
                if (entry.distanceText != null && _playerTransform != null && entry.member.GameObject != null)
                {
                    float distance = Vector3.Distance(_playerTransform.position, entry.member.GameObject.transform.position);
                    // Rounded to whole units: 152.6 shows as "153m".
                    entry.distanceText.text = $"{distance:F0}m";
                }
            }
        }

        #endregion

        #region Helper Classes

        /// <summary>Gruppen-Mitglieder-Eintrag</summary>
        private class GroupMemberEntry
        {
            /// <summary>
            /// The session's member object itself, so each refresh reads its current stats.
            /// </summary>
            public GameSession.GroupMember member;
            public GameObject entryObject;
            public TextMeshProUGUI nameText;
            public TextMeshProUGUI levelText;
            public Image healthBar;
            public Image energyBar;
            public TextMeshProUGUI distanceText;
        }

        #endregion
    }
}
