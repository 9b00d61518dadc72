/*
 * Drives the FTL jump confirmation popup: StartJump shows the panel, fetches the jump drive's
 * charge time from the server, scales it by a skill multiplier and runs a per-frame countdown
 * coroutine that ends in ExecuteJump. ExecuteJump asks the server to perform the jump, or skips
 * that for the tutorial sector and new players. It then writes the target into GameSession, moves
 * GameStateManager through Transitioning and LoadingSector, and loads the sector scene. _isJumping
 * is the shared flag: StartJump sets it, CancelJump and the server-failure path clear it, and both
 * async steps check it after their awaits to notice a cancel. Show and Hide also switch the cursor
 * lock.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using BrasaVia.Core;
using BrasaVia.Data;
using BrasaVia.Network;

namespace BrasaVia.UI
{
    /// <summary>
    /// Popup für FTL-Sprung mit Countdown.
    /// Der Spieler muss bestätigen, bevor er in den Zielsektor springt.
    /// </summary>
    public class FTLJumpPopup : MonoBehaviour
    {
        /// <summary>
        /// Any of these fields left empty in the Inspector are looked up by name among this
        /// object's descendants in Awake through AutoFindReferences.
        /// </summary>
        [Header("UI References")]
        [Tooltip("Popup-Panel (wird ein-/ausgeblendet)")]
        public GameObject popupPanel;

        [Tooltip("Ziel-Sektor Name")]
        public TMP_Text targetSectorLabel;

        [Tooltip("Countdown-Timer Text")]
        public TMP_Text countdownLabel;

        [Tooltip("Progress Bar (optional)")]
        public Image progressBar;

        [Tooltip("Abbrechen-Button")]
        public Button cancelButton;

        [Tooltip("Schließen-Button (X)")]
        public Button closeButton;

        [Header("Settings")]
        [Tooltip("FTL-Sprung Dauer in Sekunden — nur FALLBACK, wenn der Jump-Drive nicht vom Server geladen werden kann (DB = Truth: jump_drives.charge_time_sec)")]
        public float jumpDuration = 40f;

        [Tooltip("VFX beim Sprung (optional)")]
        public GameObject jumpVFXPrefab;

        // State
        private SectorData _targetSector;
        /// <summary>
        /// Handle of the running countdown, kept so StartJump and CancelJump can stop it; null
        /// before the first start and after a cancel.
        /// </summary>
        private Coroutine _jumpCoroutine;
        /// <summary>
        /// True from StartJump until success, server rejection or cancel; it blocks overlapping
        /// jumps and is the signal the async steps read to detect a cancel.
        /// </summary>
        private bool _isJumping = false;
        /// <summary>
        /// Set only when ExecuteJump reaches the client-side scene change and reset on every
        /// accepted StartJump; exposed as JumpCompleted.
        /// </summary>
        private bool _jumpCompleted = false;
        /// <summary>
        /// Effective countdown length in seconds, computed in StartJump and never below 1.
        /// </summary>
        private float _chargeDuration;

        /// <summary>
        /// Holds the first instance that runs Awake; any later instance destroys its own
        /// GameObject.
        /// </summary>
        public static FTLJumpPopup Instance { get; private set; }

        private void Awake()
        {
            // The duplicate check comes first so a second copy returns before wiring buttons or
            // calling Hide.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;

            // Runs before the listener wiring so buttons found by name also get CancelJump.
            AutoFindReferences();

            // Buttons
            if (cancelButton != null)
                cancelButton.onClick.AddListener(CancelJump);
            // Close and cancel share CancelJump, which hides the popup even when no jump is
            // running.
            if (closeButton != null)
                closeButton.onClick.AddListener(CancelJump);

            // Start: Versteckt
            Hide();
        }

        // ----------------------------------------------------------------
        // Auto-Find Referenzen — sucht Scene-UI wenn Inspector-Felder NULL
        // ----------------------------------------------------------------
        private void AutoFindReferences()
        {
            // ── Panel finden ─────────────────────────────────────────────
            if (popupPanel == null)
            {
                // Candidate names are tried in this order; the first match anywhere below this
                // transform wins, and a miss yields null so the next name is tried.
                popupPanel = FindChildByName(transform, "POPUP_WARTIME")?.gameObject
                          ?? FindChildByName(transform, "FTLPopup")?.gameObject
                          ?? FindChildByName(transform, "WarpPopup")?.gameObject
                          ?? FindChildByName(transform, "JumpPopup")?.gameObject;

                // When no panel is found the method returns right after logging, so text, bar and
                // button fields stay unassigned unless set in the Inspector.
                if (popupPanel != null)
                    Debug.Log($"[FTLJumpPopup] popupPanel auto-gefunden: {popupPanel.name}");
                else
                    Debug.LogError("[FTLJumpPopup] popupPanel (POPUP_WARTIME) nicht gefunden! Bitte im Inspector zuweisen.");
            }

            // Wenn Panel gefunden — alle TMP / Image / Button Felder darin suchen
            if (popupPanel == null) return;

            // ── Texte ─────────────────────────────────────────────────────
            if (targetSectorLabel == null)
                targetSectorLabel = FindTMPByName(popupPanel.transform,
                    "TargetSectorLabel", "ZielSektor", "LabelTarget", "SectorName", "ZIEL");

            if (countdownLabel == null)
                countdownLabel = FindTMPByName(popupPanel.transform,
                    "CountdownLabel", "Timer", "LabelTimer", "Countdown", "TIMER", "LabelCountdown");

            // The bar is optional; without it the countdown only updates the text.
            if (progressBar == null)
                progressBar = FindImageByName(popupPanel.transform,
                    "ProgressBar", "FillBar", "Bar", "Progress", "JumpBar");

            // A child with a matching name but no Button component is skipped and the next
            // candidate name is tried.
            if (cancelButton == null)
                cancelButton = FindButtonByName(popupPanel.transform,
                    "CancelButton", "BTN_Cancel", "Abbrechen", "Cancel");

            if (closeButton == null)
                closeButton = FindButtonByName(popupPanel.transform,
                    "CloseButton", "BTN_Close", "X", "Close");

            // Summary log of the resolved text and bar objects; missing ones appear as NULL.
            string tLabel  = countdownLabel  != null ? countdownLabel.gameObject.name  : "NULL";
            string tTarget = targetSectorLabel != null ? targetSectorLabel.gameObject.name : "NULL";
            string tBar    = progressBar     != null ? progressBar.gameObject.name     : "NULL";
            Debug.Log($"[FTLJumpPopup] Referenzen: Timer={tLabel}  Target={tTarget}  Bar={tBar}");
        }

        /// <summary>
        /// Depth-first, pre-order search of the descendants of parent, not parent itself: children
        /// are checked in sibling order and each child's subtree is searched before the next
        /// sibling, so the first match in that order is returned.
        /// </summary>
        private Transform FindChildByName(Transform parent, string name)
        {
            foreach (Transform child in parent)
            {
                if (child.name == name) return child;
                Transform found = FindChildByName(child, name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Tries each name in the order given and returns the TMP_Text of the first named
        /// descendant that has one; only the first descendant found per name is examined.
        /// </summary>
        private TMP_Text FindTMPByName(Transform root, params string[] names)
        {
            foreach (string n in names)
            {
                var t = FindChildByName(root, n);
                if (t != null)
                {
                    var tmp = t.GetComponent<TMP_Text>();
                    if (tmp != null) return tmp;
                }
            }
            return null;
        }

        /// <summary>
        /// Same lookup as FindTMPByName, returning an Image.
        /// </summary>
        private Image FindImageByName(Transform root, params string[] names)
        {
            foreach (string n in names)
            {
                var t = FindChildByName(root, n);
                if (t != null)
                {
                    var img = t.GetComponent<Image>();
                    if (img != null) return img;
                }
            }
            return null;
        }

        /// <summary>
        /// Same lookup as FindTMPByName, returning a Button.
        /// </summary>
        private Button FindButtonByName(Transform root, params string[] names)
        {
            foreach (string n in names)
            {
                var t = FindChildByName(root, n);
                if (t != null)
                {
                    var btn = t.GetComponent<Button>();
                    if (btn != null) return btn;
                }
            }
            return null;
        }

        /// <summary>
        /// Startet den FTL-Sprung.
        /// </summary>
        public async void StartJump(SectorData targetSector)
        {
            // A second call while a jump runs is ignored, so the target and countdown of the first
            // call stay intact.
            if (_isJumping)
            {
                Debug.LogWarning("[FTLJumpPopup] Sprung bereits aktiv!");
                return;
            }

            _targetSector = targetSector;
            _isJumping = true;
            _jumpCompleted = false;

            Debug.Log($"[FTLJumpPopup] Starte FTL-Sprung zu: {targetSector.displayName}");

            // Popup zeigen
            if (targetSectorLabel != null)
            {
                // Initial text; it is replaced after the server answer with charge time and fuel
                // details.
                targetSectorLabel.text = $"Springe zu: {targetSector.displayName}";
            }

            if (countdownLabel != null)
            {
                // Placeholder while the jump drive is being fetched.
                countdownLabel.text = "...";
            }

            // The panel is shown before the await so the player can cancel while the request is
            // pending.
            Show();

            // ── Charge-Zeit vom Server (Truth: jump_drives.charge_time_sec) ──
            BackendAPI.JumpDriveDto jd = await BackendAPI.GetJumpDriveAsync();
            if (!_isJumping) return;   // während await vom User abgebrochen

            // DB=Truth: Server-Wert gewinnt; Inspector-jumpDuration nur Fallback wenn Server unerreichbar.
            float baseCharge = jd != null && jd.chargeTimeSec > 0f ? jd.chargeTimeSec : jumpDuration;
            // baseCharge uses the server value only when it is positive; a drive reporting zero or
            // less also falls back to jumpDuration, but only a null drive logs this warning.
            if (jd == null)
                Debug.LogWarning($"[FALLBACK] FTLJumpPopup: Jump-Drive nicht vom Server geladen — Inspector-jumpDuration ({jumpDuration}s) wird verwendet.");
            // Skill-Multiplikator verkürzt die Charge-Zeit.
            float chargeMult = SkillStatService.GetMultiplier("ftl_charge_time");
            // Example: a server charge of 40 s with a multiplier of 0.8 gives 32 s; the floor
            // keeps the countdown at 1 s or more even for a very small multiplier.
            _chargeDuration = Mathf.Max(1f, baseCharge * chargeMult);
            if (targetSectorLabel != null)
            {
                // Shown only when the skill shortens the charge; with base 40 and multiplier 0.8
                // it reads " (Basis 40s − 20% Skill)".
                string perkHint = chargeMult < 1f
                    ? $" (Basis {baseCharge:F0}s − {(1f - chargeMult) * 100f:F0}% Skill)"
                    : "";
                // The fuel line appears only when the server returned a drive.
                string tylonitHint = jd != null
                    ? $"\nTylonit: {jd.tylonitCurrent}/{jd.tankSize}"
                    : "";
                targetSectorLabel.text = $"Springe zu: {targetSector.displayName}\n" +
                                         $"Aufladezeit: {_chargeDuration:F1}s{perkHint}{tylonitHint}";
            }

            // Countdown starten
            if (_jumpCoroutine != null) StopCoroutine(_jumpCoroutine);
            // Any earlier countdown is stopped just above, so only one coroutine updates the
            // labels and calls ExecuteJump.
            _jumpCoroutine = StartCoroutine(JumpCountdown());
        }

        /// <summary>
        /// Counts down by Time.deltaTime once per frame, so the countdown pauses at a time scale of
        /// zero; ExecuteJump runs on the first frame after the remaining time reaches zero or
        /// below.
        /// </summary>
        private System.Collections.IEnumerator JumpCountdown()
        {
            float timeRemaining = _chargeDuration;

            while (timeRemaining > 0)
            {
                // Countdown-Text aktualisieren
                if (countdownLabel != null)
                {
                    // Rounded up, so 31.2 s left shows "32s", and "1s" stays on screen through the
                    // final second.
                    countdownLabel.text = $"{Mathf.Ceil(timeRemaining):F0}s";
                }

                // Progress Bar aktualisieren
                if (progressBar != null)
                {
                    // Fill grows from 0 toward 1; with 32 s in total and 31.2 s left it is 0.025.
                    progressBar.fillAmount = 1f - (timeRemaining / _chargeDuration);
                }

                timeRemaining -= Time.deltaTime;
                yield return null;
            }

            // Sprung ausführen
            ExecuteJump();
        }

        /// <summary>
        /// Führt den eigentlichen FTL-Sprung aus.
        /// </summary>
        private async void ExecuteJump()
        {
            // Without a target there is no scene to load, so the popup just closes.
            if (_targetSector == null)
            {
                Debug.LogError("[FTLJumpPopup] Kein Ziel-Sektor gesetzt!");
                Hide();
                return;
            }

            // Local copy, because CancelJump can clear _targetSector while the server call below
            // is awaited.
            SectorData target = _targetSector;
            Debug.Log($"[FTLJumpPopup] FTL-Sprung zu {target.displayName} wird ausgeführt...");

            var session = GameSession.Instance;

            // ─── Tutorial- / Erstspieler-Bypass (Server-Guard würde blocken) ────
            if (session != null && (session.CurrentSectorKey == "tutorial" || session.IsNewPlayer))
            {
                // direkt weiter zum Client-Teil unten
            }
            else
            {
                // ─── Echter Server-Jump ──────────────────────────────────────────
                if (countdownLabel != null) countdownLabel.text = "Springe...";
                // When there is no GameSession this branch is taken and the source key is sent as
                // an empty string.
                BackendAPI.JumpResultDto result = await BackendAPI.JumpAsync(session?.CurrentSectorKey ?? "", target.sectorKey);

                if (!_isJumping && !result.success) return; // Spieler hat während Warten abgebrochen, Server hat nicht gesprungen

                // A rejection leaves the panel open with the server's error; the flags are
                // cleared, so close or cancel only hides it and a new StartJump is accepted.
                if (!result.success)
                {
                    Debug.LogWarning($"[FTLJumpPopup] Sprung abgelehnt: {result.error}");
                    if (targetSectorLabel != null)
                        targetSectorLabel.text = $"Sprung fehlgeschlagen:\n{result.error}";
                    if (countdownLabel != null)
                        countdownLabel.text = "—";
                    _isJumping = false;
                    _targetSector = null;
                    return;
                }

                Debug.Log($"[FTLJumpPopup] Server-Sprung OK ({result.tylonitSpent} Tylonit verbraucht).");
            }

            // VFX optional (nach Server-Bestätigung, auch bei Tutorial-Bypass)
            if (jumpVFXPrefab != null)
                Instantiate(jumpVFXPrefab, Vector3.zero, Quaternion.identity);

            // ─── Client-State zurücksetzen ──
            if (session != null)
            {
                // All three keys point at the target so the loaded scene uses it, and LastPosition
                // is zeroed so no position from the old sector carries over.
                session.CurrentSectorKey = target.sectorKey;
                session.SpawnSectorId    = target.sectorKey;
                session.LastSector       = target.sectorKey;
                session.LastPosition     = Vector3.zero;
                Debug.Log($"[FTLJumpPopup] GameSession.CurrentSectorKey = {target.sectorKey}, LastPosition zurückgesetzt.");
            }

            // Flags change before Hide and the scene load, so from here on IsJumping reads false
            // and JumpCompleted true.
            _jumpCompleted = true;
            _isJumping = false;

            // Popup ausblenden BEVOR Szene wechselt
            Hide();

            // GameState auf Transitioning setzen (via TransitionTo)
            var gsm = GameStateManager.Instance;
            // Transitioning is entered first and LoadingSector second; both calls are skipped when
            // no GameStateManager exists.
            gsm?.TransitionTo(GameStateManager.GameState.Transitioning, "FTL Jump");
            // Dann auf LoadingSector setzen
            gsm?.TransitionTo(GameStateManager.GameState.LoadingSector, "FTL Jump");

            // Szene laden
            SceneLoader.LoadSector(target.sectorKey);
        }

        /// <summary>
        /// Bricht den FTL-Sprung ab.
        /// </summary>
        public void CancelJump()
        {
            // With no jump running, only the panel is hidden; this is also what the buttons do
            // after a server rejection.
            if (!_isJumping)
            {
                Hide();
                return;
            }

            Debug.Log("[FTLJumpPopup] FTL-Sprung abgebrochen.");

            // Stopping the coroutine keeps ExecuteJump from starting; once the countdown has
            // finished, the server call may already be underway and the check after its await
            // handles the cancel.
            if (_jumpCoroutine != null)
            {
                StopCoroutine(_jumpCoroutine);
                _jumpCoroutine = null;
            }

            _isJumping = false;
            _targetSector = null;
            Hide();
        }

        /// <summary>
        /// Zeigt das Popup.
        /// </summary>
        private void Show()
        {
            if (popupPanel != null)
            {
                popupPanel.SetActive(true);
                Debug.Log($"[FTLJumpPopup] Show() - Panel aktiviert: {popupPanel.activeSelf}");
            }
            else
            {
                Debug.LogError("[FTLJumpPopup] Show() - popupPanel ist NULL!");
            }

            // Cursor sichtbar machen (für Button-Klicks)
            Cursor.lockState = CursorLockMode.None;
            // The cursor is unlocked and shown even when the panel is missing.
            Cursor.visible = true;
        }

        /// <summary>
        /// Versteckt das Popup.
        /// </summary>
        private void Hide()
        {
            if (popupPanel != null)
            {
                popupPanel.SetActive(false);
            }

            // Cursor wieder locken — aber nicht solange die Map noch offen ist
            if (MapController.Instance == null || !MapController.Instance.gameObject.activeSelf)
            {
                // The cursor is locked only when no map is open; while the MapController object is
                // active it stays free for the map.
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
        }

        /// <summary>
        /// Ist gerade ein Sprung aktiv?
        /// </summary>
        public bool IsJumping => _isJumping;

        /// <summary>
        /// Ist der Sprung fertig (erfolgreich)?
        /// </summary>
        public bool JumpCompleted => _jumpCompleted;
    }
}
