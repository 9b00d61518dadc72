/*
 * Polls an "/events/active" endpoint on a fixed interval, turns each unseen event into a queued
 * toast, and shows the toasts one at a time on a single CanvasGroup panel that fades in and out.
 * PollLoop drives FetchEvents, which hands the response text to ParseAndEnqueueEvents; that method
 * fills _toastQueue and starts ShowNext when nothing is on screen. ShowNext, Update's auto-hide
 * countdown, the close button and HideAndShowNext share the _isShowing and _current fields, so one
 * toast is displayed while the rest wait in order. ShowImmediate feeds the same queue without a
 * server call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using TMPro;
using UnityEngine.UI;

namespace BrasaVia.UI
{
    /// <summary>
    /// EventToastUI — Pollt /events/active vom Auth-Server alle 30s
    /// und zeigt neue Events als Einblendung auf dem HUD.
    ///
    /// Setup:
    ///   1. Im Canvas: UI-Panel "EventToast" erstellen
    ///   2. EventToastUI-Komponente auf dieses Panel legen
    ///   3. UI-Referenzen im Inspector zuweisen
    ///   4. BaseUrl aus PlayerPrefs "sc_auth_url"
    ///
    /// Verhalten:
    ///   - Neue Events → Toast-Panel einblenden, nach 12s ausblenden
    ///   - Mehrere Events → Queue, nacheinander anzeigen
    ///   - autoHideSec = 0 → bleibt bis Spieler auf "x" tippt
    ///   - Events die schon gesehen wurden werden ignoriert (per _seenEventIds)
    /// </summary>
    public class EventToastUI : MonoBehaviour
    {
        // ── UI-Referenzen ─────────────────────────────────────────────────────────
        [Header("UI References")]
        public CanvasGroup toastPanel;
        public Image       iconImage;
        public TextMeshProUGUI typeBadgeText;
        public TextMeshProUGUI titleText;
        public TextMeshProUGUI bodyText;
        public TextMeshProUGUI timerText;
        public Button      closeButton;

        // ── Konfiguration ─────────────────────────────────────────────────────────
        [Header("Farben nach Typ")]
        public Color colorDefault         = new Color(0.6f, 0.8f, 1.0f);
        public Color colorTransportConvoy = new Color(0.3f, 0.6f, 1.0f);
        public Color colorDefend          = new Color(1.0f, 0.8f, 0.2f);
        public Color colorEngage          = new Color(1.0f, 0.3f, 0.3f);
        public Color colorEscort          = new Color(0.4f, 1.0f, 0.7f);
        public Color colorInvasion        = new Color(0.8f, 0.2f, 0.8f);

        [Header("Timing")]
        [Tooltip("Polling-Intervall in Sekunden")]
        public float pollIntervalSec  = 30f;
        [Tooltip("Wie lange der Toast sichtbar bleibt (0 = manuell schließen)")]
        public float autoHideSec      = 12f;
        [Tooltip("Fade-Dauer in Sekunden")]
        public float fadeDuration     = 0.5f;

        // ── Interner State ────────────────────────────────────────────────────────

        // IDs der bereits angezeigten Events (verhindert Doppelanzeige)
        private readonly HashSet<int> _seenEventIds = new HashSet<int>();

        // Queue für wartende Toasts
        private readonly Queue<EventData> _toastQueue = new Queue<EventData>();

        /// <summary>
        /// True from the moment ShowNext dequeues a toast until HideToast finishes fading it out.
        /// While it is true, newly parsed events only queue up.
        /// </summary>
        private bool _isShowing = false;
        /// <summary>
        /// The toast on screen. Update counts down only while this is set, so clearing it stops any
        /// further auto-hide triggers.
        /// </summary>
        private EventData _current = null;
        /// <summary>
        /// Seconds left before auto-hide. Each ShowNext resets it to autoHideSec, and Update
        /// decrements it every frame.
        /// </summary>
        private float _hideTimer = 0f;

        /// <summary>
        /// Holds the first instance that ran Awake. Awake destroys the GameObject of any later
        /// instance.
        /// </summary>
        public static EventToastUI Instance { get; private set; }

        /// <summary>
        /// This is read on every request, so a changed "sc_auth_url" preference takes effect on the
        /// next poll. The fallback host is used when the key is unset.
        /// </summary>
        private string BaseUrl => PlayerPrefs.GetString("sc_auth_url",
                                                         "https://auth.game-server.example");

        // ── Lifecycle ─────────────────────────────────────────────────────────────

        void Awake()
        {
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
        }

        void Start()
        {
            // Panel initial unsichtbar
            SetAlpha(0f);

            if (closeButton != null)
                closeButton.onClick.AddListener(OnCloseTapped);

            // Polling starten
            StartCoroutine(PollLoop());
        }

        void Update()
        {
            // Auto-Hide Timer
            if (_isShowing && autoHideSec > 0 && _current != null)
            {
                // Example: with autoHideSec 12 at 60 frames per second, the timer reaches zero
                // after about 720 frames.
                _hideTimer -= Time.deltaTime;
                if (_hideTimer <= 0f)
                {
                    _current = null;   // nur einmal ausblenden, nicht jeden Frame eine weitere Fade-Coroutine
                    // HideAndShowNext fades this toast out and then shows the next queued one, if
                    // any.
                    StartCoroutine(HideAndShowNext());
                }
            }
        }

        // ── Polling ───────────────────────────────────────────────────────────────

        private IEnumerator PollLoop()
        {
            while (true)
            {
                // Waiting on the nested coroutine means the interval counts from the end of the
                // request. One cycle therefore lasts the request time plus pollIntervalSec, e.g.
                // 0.4 s + 30 s.
                yield return StartCoroutine(FetchEvents());
                yield return new WaitForSeconds(pollIntervalSec);
            }
        }

        private IEnumerator FetchEvents()
        {
            var url = BaseUrl + "/events/active";
            // The using declaration disposes the request when the coroutine ends, including the
            // early yield break on failure.
            using var req = UnityWebRequest.Get(url);
            // A request still running after 10 seconds is aborted and ends up in the failure
            // branch below.
            req.timeout = 10;
            yield return req.SendWebRequest();

            // Any non-success result is logged and nothing is queued. The loop tries again after
            // the next interval.
            if (req.result != UnityWebRequest.Result.Success)
            {
                Debug.LogWarning($"[EventToastUI] Poll fehlgeschlagen: {req.error}");
                yield break;
            }

            string json = req.downloadHandler.text;
            ParseAndEnqueueEvents(json);
        }

        private void ParseAndEnqueueEvents(string json)
        {
            // JsonUtility kann keine Top-Level-Arrays parsen → in Objekt einpacken
            string wrapped = "{\"items\":" + json + "}";
            EventListWrapper wrapper = null;
            try
            {
                wrapper = JsonUtility.FromJson<EventListWrapper>(wrapped);
            }
            catch (Exception ex)
            {
                // When the JSON is malformed, the whole response is dropped, so no event from it
                // is marked as seen and it can be queued on a later poll.
                Debug.LogWarning($"[EventToastUI] JSON-Parse-Fehler: {ex.Message}");
                return;
            }

            if (wrapper == null) return;

            foreach (var evt in wrapper.items)
            {
                // Each id is recorded the first time it arrives and is never removed. An event
                // returned by every poll while it is active, or repeated within one response, is
                // therefore queued once for the lifetime of this component.
                if (_seenEventIds.Contains(evt.id)) continue;
                _seenEventIds.Add(evt.id);
                _toastQueue.Enqueue(evt);
            }

            // Starte Anzeige wenn nicht bereits am Anzeigen
            if (!_isShowing && _toastQueue.Count > 0)
                StartCoroutine(ShowNext());
        }

        // ── UI-Anzeige ────────────────────────────────────────────────────────────

        private IEnumerator ShowNext()
        {
            // This guard makes redundant starts harmless: a call while a toast is on screen, or
            // with an empty queue, does nothing.
            if (_toastQueue.Count == 0 || _isShowing) yield break;

            _current   = _toastQueue.Dequeue();
            _isShowing = true;
            // Each toast gets a full countdown, regardless of how long it waited in the queue.
            _hideTimer = autoHideSec;

            // Panel sichtbar machen
            if (toastPanel != null) toastPanel.gameObject.SetActive(true);

            // UI befüllen
            PopulateUI(_current);

            // Fade-In
            yield return StartCoroutine(FadeIn());
        }

        /// <summary>
        /// Every UI field is optional and is filled only when its reference is assigned.
        /// </summary>
        private void PopulateUI(EventData evt)
        {
            if (titleText != null)
                titleText.text = evt.name;

            if (bodyText != null)
            {
                string details = "";
                // The route takes precedence: when both routeSectorKeys and sectorKey are set,
                // only the route is shown.
                if (!string.IsNullOrEmpty(evt.routeSectorKeys))
                    details = $"\nRoute: {evt.routeSectorKeys}";
                else if (!string.IsNullOrEmpty(evt.sectorKey))
                    details = $"\nSektor: {evt.sectorKey}";

                string reward = BuildRewardString(evt);
                // Example: description "Escort the freighter", sectorKey "A3" and 500 XP give
                // "Escort the freighter\nSektor: A3\n💎 500 XP".
                bodyText.text = evt.description + details + reward;
            }

            if (typeBadgeText != null)
            {
                typeBadgeText.text = GetTypeLabel(evt.eventType);
                typeBadgeText.color = GetTypeColor(evt.eventType);
            }

            if (timerText != null)
            {
                // isRunning picks between two fixed status labels. startsAt and endsAt are not
                // displayed.
                string status = evt.isRunning ? "LÄUFT JETZT" : "Startet bald";
                timerText.text = status;
            }
        }

        private string BuildRewardString(EventData evt)
        {
            var parts = new List<string>();
            // A multiplier of exactly 1, the default, means no bonus and is left out. Values above
            // 1 are shown with one decimal.
            if (evt.rewardBonus > 1f)
                parts.Add($"x{evt.rewardBonus:F1} Bonus");
            if (evt.rewardXp     > 0) parts.Add($"{evt.rewardXp} XP");
            if (evt.rewardCredits > 0) parts.Add($"{evt.rewardCredits} ₢");
            if (evt.rewardMerits > 0) parts.Add($"{evt.rewardMerits} Merits");
            // Example: rewardBonus 1.5 and rewardXp 200, with no other rewards, give "\n💎 x1.5
            // Bonus · 200 XP". With no rewards at all the result is empty, so PopulateUI appends
            // nothing.
            return parts.Count > 0 ? "\n💎 " + string.Join(" · ", parts) : "";
        }

        private string GetTypeLabel(string eventType)
        {
            switch (eventType)
            {
                case "transport_convoy": return "🚢 TRANSPORT KONVOI";
                case "escort_mission":   return "🛡 ESKORTE";
                case "defend":           return "🛡 VERTEIDIGUNG";
                case "engage":           return "⚔ ANGRIFF";
                case "boss_spawn":       return "[!] BOSS SPAWN";
                case "faction_war":      return "⚔ FRAKTIONSKRIEG";
                case "invasion":         return "👾 INVASION";
                case "resource_bonus":   return "💎 RESSOURCEN-BONUS";
                case "pvp_event":        return "🔫 PvP EVENT";
                // Unknown types are shown as their raw string in upper case, e.g. "mining_rush"
                // becomes "MINING_RUSH".
                default:                 return eventType.ToUpper();
            }
        }

        private Color GetTypeColor(string eventType)
        {
            switch (eventType)
            {
                case "transport_convoy": return colorTransportConvoy;
                case "escort_mission":   return colorEscort;
                case "defend":           return colorDefend;
                case "engage":           return colorEngage;
                case "invasion":         return colorInvasion;
                // Only five types have their own color. boss_spawn, faction_war, resource_bonus,
                // pvp_event and any unknown type all use colorDefault.
                default:                 return colorDefault;
            }
        }

        // ── User Interaction ──────────────────────────────────────────────────────

        private void OnCloseTapped()
        {
            // StopAllCoroutines halts every coroutine on this component, including a running
            // fade-in, an auto-hide fade already in progress, and the poll loop.
            StopAllCoroutines();
            // PollLoop begins with a fetch, so restarting it after closing a toast also triggers
            // an immediate poll.
            StartCoroutine(HideAndShowNext());
            // Polling wieder starten (wurde durch StopAllCoroutines gestoppt)
            StartCoroutine(PollLoop());
        }

        private IEnumerator HideAndShowNext()
        {
            // The fade-out finishes first, which leaves _isShowing false before ShowNext checks
            // it.
            yield return StartCoroutine(HideToast());
            if (_toastQueue.Count > 0)
                yield return StartCoroutine(ShowNext());
        }

        // ── Animationen ───────────────────────────────────────────────────────────

        private IEnumerator FadeIn()
        {
            float t = 0f;
            // Example: with fadeDuration 0.5 and 0.1 s frames, alpha rises by 0.2 per frame and
            // reaches full in five frames. With fadeDuration 0 the loop is skipped.
            while (t < fadeDuration)
            {
                t += Time.deltaTime;
                SetAlpha(Mathf.Clamp01(t / fadeDuration));
                yield return null;
            }
            // The final set guarantees exactly 1, even when the last frame overshoots or the loop
            // never ran.
            SetAlpha(1f);
        }

        private IEnumerator HideToast()
        {
            // The countdown starts at fadeDuration, so alpha starts near 1 regardless of the
            // panel's current alpha.
            float t = fadeDuration;
            while (t > 0f)
            {
                t -= Time.deltaTime;
                SetAlpha(Mathf.Clamp01(t / fadeDuration));
                yield return null;
            }
            SetAlpha(0f);
            // These resets come only after the fade completes. During the fade-out, new events
            // still just queue and ShowNext stays blocked.
            _isShowing = false;
            _current   = null;
            // The panel stays active while more toasts are waiting, because HideAndShowNext shows
            // the next one right away.
            if (toastPanel != null && _toastQueue.Count == 0)
                toastPanel.gameObject.SetActive(false);
        }

        private void SetAlpha(float a)
        {
            // All visibility changes go through the CanvasGroup alpha. Without an assigned panel,
            // every fade does nothing.
            if (toastPanel != null) toastPanel.alpha = a;
        }

        // ── Datenmodelle ──────────────────────────────────────────────────────────

        [Serializable]
        private class EventListWrapper
        {
            /// <summary>
            /// Receives the top-level array after ParseAndEnqueueEvents wraps it under the key
            /// "items".
            /// </summary>
            public EventData[] items = Array.Empty<EventData>();
        }

        /// <summary>
        /// JsonUtility binds fields by name, so these field names must match the server's JSON
        /// keys.
        /// </summary>
        [Serializable]
        private class EventData
        {
            /// <summary>
            /// The key for duplicate suppression in _seenEventIds. Toasts from ShowImmediate use
            /// negative values.
            /// </summary>
            public int id;
            public string name = "";
            public string description = "";
            public string eventType = "";
            public string scope = "sector";
            public string sectorKey;
            /// <summary>
            /// When set, this is shown instead of sectorKey.
            /// </summary>
            public string routeSectorKeys;
            public string startsAt = "";
            public string endsAt = "";
            /// <summary>
            /// A reward multiplier. BuildRewardString shows it only when it is above 1.
            /// </summary>
            public float rewardBonus = 1f;
            public int rewardXp;
            public int rewardCredits;
            public int rewardMerits;
            public bool isRunning;
        }

        // ── Manueller Trigger (z.B. für Testing oder serverseitige Benachrichtigung) ──

        /// <summary>
        /// Zeigt eine Benachrichtigung direkt ein ohne Server-Poll.
        /// </summary>
        public void ShowImmediate(string name, string description,
                                   string eventType,
                                   string sectorKey = null,
                                   string routeJson = null,
                                   float  rewardBonus = 1f)
        {
            // Example: with an empty queue the id is -1, and with two toasts waiting it is -3.
            // These ids never enter _seenEventIds, so manual toasts skip duplicate filtering.
            var fake = new EventData
            {
                id              = -1 - _toastQueue.Count,  // negative ID = manuell
                name            = name,
                description     = description,
                eventType       = eventType,
                sectorKey       = sectorKey,
                routeSectorKeys = routeJson,
                rewardBonus     = rewardBonus,
                isRunning       = true,
            };
            _toastQueue.Enqueue(fake);
            // If a toast is on screen, this one waits in the queue and appears after the current
            // toast is hidden.
            if (!_isShowing) StartCoroutine(ShowNext());
        }
    }
}
