using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using TMPro;
using System.Collections;

namespace BrasaVia.UI
{
    /// <summary>
    /// Polls the auth server's /health + /sectors endpoints every pollIntervalSec seconds
    /// and updates colored status dots and labels.
    ///
    /// Setup in Unity inspector:
    ///   authDot       — Image: status dot for auth server (green/red/…)
    ///   authLabel     — TextMeshProUGUI: auth status label
    ///   zoneDot       — Image: status dot for zone/gameplay servers
    ///   zoneLabel     — TextMeshProUGUI: zone status label
    ///   combinedLabel — TextMeshProUGUI: unified "Server online" (optional, use instead of labels)
    /// </summary>
    public class ServerStatusUI : MonoBehaviour
    {
        [Header("Auth Server")]
        [Tooltip("Farbiger Dot für Auth-Status")]
        public Image    authDot;
        [Tooltip("Label für Auth-Status")]
        public TextMeshProUGUI authLabel;

        [Header("Zone / Gameplay Server")]
        [Tooltip("Farbiger Dot für Zone-Status")]
        public Image    zoneDot;
        [Tooltip("Label für Zones-Status")]
        public TextMeshProUGUI zoneLabel;

        [Header("Kombiniertes Label (optional, statt einzelner Dots)")]
        [Tooltip("Ein einzelnes Textlabel für alle Server (kann statt Dot+Label genutzt werden)")]
        public TextMeshProUGUI combinedLabel;

        [Header("Farben")]
        public Color colorOnline    = new Color(0.2f, 0.9f, 0.3f);   // grün
        public Color colorOffline   = new Color(0.9f, 0.2f, 0.2f);   // rot
        public Color colorChecking  = new Color(0.8f, 0.8f, 0.2f);   // gelb

        [Header("Timing")]
        public float pollIntervalSec = 30f;

        // ── Auth URL from PlayerPrefs ─────────────────────────────────────────
        private string BaseUrl =>
            PlayerPrefs.GetString("sc_auth_url", "https://auth.example");

        // ── Lifecycle ─────────────────────────────────────────────────────────

        private void Start()
        {
            // Shows the "checking" state until the first response arrives, which can take up to 10
            // s with both timeouts.
            SetChecking();
            StartCoroutine(PollLoop());
        }

        // ── Poll loop ─────────────────────────────────────────────────────────

        private IEnumerator PollLoop()
        {
            // Runs until the GameObject is deactivated or the component destroyed; Unity stops its
            // coroutines then. The wait starts after a check finishes, so the period is request
            // time plus pollIntervalSec, e.g. up to 5 + 5 + 30 = 40 s.
            while (true)
            {
                yield return StartCoroutine(CheckServers());
                yield return new WaitForSeconds(pollIntervalSec);
            }
        }

        // ── Check both endpoints ──────────────────────────────────────────────

        private IEnumerator CheckServers()
        {
            bool authOk = false;
            bool zoneOk = false;

            // ── Auth server ──────────────────────────────────────────────────
            using (var req = UnityWebRequest.Get(BaseUrl + "/health"))
            {
                // Timeout is in seconds.
                req.timeout = 5;
                yield return req.SendWebRequest();
                // Success excludes both connection failures and HTTP error codes, so a 500
                // response counts as offline.
                authOk = req.result == UnityWebRequest.Result.Success;
            }

            // ── Zone/Sector server (sectors endpoint returns list) ───────────
            if (authOk)
            {
                // Auth is up — check if sectors endpoint also responds
                using (var req = UnityWebRequest.Get(BaseUrl + "/sectors"))
                {
                    req.timeout = 5;
                    yield return req.SendWebRequest();
                    zoneOk = req.result == UnityWebRequest.Result.Success;
                }
            }
            else
            {
                // Auth down → zone almost certainly down too
                zoneOk = false;
            }

            UpdateUI(authOk, zoneOk);
        }

        // ── UI update ─────────────────────────────────────────────────────────

        private void SetChecking()
        {
            SetDot(authDot, colorChecking);
            SetDot(zoneDot, colorChecking);

            if (authLabel != null)   authLabel.text   = "Verbinde …";
            if (zoneLabel != null)   zoneLabel.text   = "Verbinde …";
            if (combinedLabel != null)
                combinedLabel.text = "⏳ Server werden geprüft …";
        }

        private void UpdateUI(bool authOk, bool zoneOk)
        {
            // Dots
            SetDot(authDot, authOk ? colorOnline : colorOffline);
            SetDot(zoneDot, zoneOk ? colorOnline : colorOffline);

            // Individual labels
            if (authLabel != null)
                authLabel.text = authOk ? "Auth" : "Auth (offline)";

            if (zoneLabel != null)
                zoneLabel.text = zoneOk ? "Zones" : "Zones (offline)";

            // Combined label
            if (combinedLabel != null)
            {
                if (authOk && zoneOk)
                {
                    combinedLabel.text  = "● Server online";
                    combinedLabel.color = colorOnline;
                }
                else if (!authOk)
                {
                    combinedLabel.text  = "✕ Server nicht erreichbar";
                    combinedLabel.color = colorOffline;
                }
                else
                {
                    combinedLabel.text  = "[!] Auth online · Spielserver prüfen";
                    combinedLabel.color = colorChecking;
                }
            }
        }

        private void SetDot(Image dot, Color color)
        {
            // Null dots are skipped so a setup with only combinedLabel works.
            if (dot != null) dot.color = color;
        }
    }
}
