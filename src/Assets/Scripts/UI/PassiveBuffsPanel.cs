using System;
using System.Linq;
using UnityEngine;
using TMPro;
using BrasaVia.Core;

namespace BrasaVia.UI
{
    /// <summary>
    /// Aktive Boni der GameSession im topBarCanvas: eine Zeile je Buff ("Label +N% (noch M min)").
    /// Abgelaufene Buffs werden nicht gezeigt; aktualisiert beim Aktivieren und einmal pro Sekunde.
    /// </summary>
    public class PassiveBuffsPanel : MonoBehaviour
    {
        [Header("UI")]
        [Tooltip("Text mit einer Zeile je aktivem Buff")]
        [SerializeField] private TMP_Text buffsText;

        private float _nextRefresh;

        private void OnEnable()
        {
            Refresh();
        }

        private void Update()
        {
            // Unscaled time keeps the list ticking while the game is paused with timeScale 0.
            if (Time.unscaledTime < _nextRefresh) return;
            Refresh();
        }

        private void Refresh()
        {
            // The next refresh is scheduled before the null checks, so a missing session or text
            // is retried once per second rather than every frame.
            _nextRefresh = Time.unscaledTime + 1f;
            GameSession s = GameSession.Instance;
            if (buffsText == null || s == null) return;

            DateTime now = DateTime.UtcNow;
            // ExpiresAt is compared with UTC now. Minutes round up, so 90 s left shows "2 min" and
            // an unexpired buff never shows 0. A Value of 0.15 shows "+15%".
            buffsText.text = string.Join("\n", s.ActiveBuffs
                .Where(b => b.ExpiresAt > now)
                .Select(b => $"{b.Label} +{b.Value * 100f:0}% (noch {(int)Math.Ceiling((b.ExpiresAt - now).TotalMinutes)} min)"));
        }
    }
}
