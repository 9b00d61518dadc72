using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using BrasaVia.Core;
using BrasaVia.UI;

namespace BrasaVia.Network
{
    /// <summary>
    /// Überwacht drei Verbindungskanäle und zeigt bei Disconnect ein PersistentUI-Popup:
    ///
    ///  1. Master-Status-Poll (alle 10s): GET /status → prüft ob diese Zone noch 'online'
    ///     ist.
    ///
    ///  2. WorldState-Silenz: Falls der WorldState-Stream N Sekunden lang kein Update
    ///     bringt (Zone reagiert nicht), gilt das als Verbindungsabbruch.
    ///
    ///  3. TCP-Disconnect-Event: ZoneClient.OnDisconnected feuert bei TCP-Drop — sofort.
    ///
    /// Zusätzlich: stiller Auto-Reconnect des Chats bei Disconnect.
    /// </summary>
    public class ConnectionMonitor : MonoBehaviour
    {
        public static ConnectionMonitor Instance { get; private set; }

        [Header("References")]
        [Tooltip("DisconnectPopup aus PersistentUI")]
        [SerializeField] private DisconnectPopup disconnectPopup;

        [Header("Einstellungen")]
        [Tooltip("Master-Status alle N Sekunden abfragen")]
        [SerializeField] private float masterPollInterval = 10f;
        [Tooltip("WorldState gilt als veraltet nach N Sekunden (Zone silent)")]
        [SerializeField] private float worldStateSilenceThreshold = 8f;
        [Tooltip("Chat-Auto-Reconnect: erste Wartezeit in Sekunden (verdoppelt sich pro Fehlversuch bis 60s)")]
        [SerializeField] private float chatRetryInitialDelay = 5f;

        private Coroutine _masterPollCoroutine;
        private Coroutine _silenceWatchCoroutine;
        private Coroutine _chatRetryCoroutine;
        private Coroutine _recoveryWatchCoroutine;

        // Aktuell abonnierte Instanzen (für sauberes Abmelden bei Instanzwechsel / OnDisable).
        private ZoneClient _subscribedZone;
        private ChatClient _subscribedChat;
        private bool _gsmSubscribed;

        // ---------------------------------------------------------------------
        // URL-Helpers
        // ---------------------------------------------------------------------

        private static string MasterStatusUrl =>
            PlayerPrefs.GetString("sc_master_url", "https://master.game-host.example") + "/status";

        // ---------------------------------------------------------------------
        // Lifecycle
        // ---------------------------------------------------------------------

        private void Awake()
        {
            if (Instance != null) { Destroy(gameObject); return; }
            Instance = this;
        }

        private void OnEnable()
        {
            // GameStateManager existiert je nach Init-Reihenfolge evtl. erst später —
            // daher sowohl OnEnable als auch Start versuchen (idempotent).
            TrySubscribeToStateManager();
        }

        private void Start()
        {
            TrySubscribeToStateManager();
        }

        private void TrySubscribeToStateManager()
        {
            if (_gsmSubscribed) return;

            GameStateManager gsm = GameStateManager.Instance;
            if (gsm == null) return;

            gsm.OnStateChanged += OnGameStateChanged;
            _gsmSubscribed = true;

            EnsureNetworkSubscriptions();
        }

        /// <summary>
        /// Zone-/Chat-Verbindung kann nach einem GameState-Wechsel neu entstanden sein —
        /// Subscriptions bei jedem Wechsel nachziehen.
        /// </summary>
        private void OnGameStateChanged(GameStateManager.GameState _, GameStateManager.GameState __)
        {
            EnsureNetworkSubscriptions();
        }

        /// <summary>
        /// Haelt die Subscriptions synchron mit den aktuellen ZoneClient-/ChatClient-Instanzen.
        /// Idempotent: wechselt nur bei einer tatsaechlich neuen Instanz (oder Null → existent),
        /// ruft OnZoneConnected sofort, wenn die Zone zum Zeitpunkt der Subscription schon verbunden ist.
        /// </summary>
        private void EnsureNetworkSubscriptions()
        {
            ZoneClient currentZone = ZoneClient.Instance;
            if (!ReferenceEquals(currentZone, _subscribedZone))
            {
                if (_subscribedZone != null)
                {
                    _subscribedZone.OnConnected    -= OnZoneConnected;
                    _subscribedZone.OnDisconnected -= OnZoneDisconnected;
                }

                _subscribedZone = currentZone;

                if (currentZone != null)
                {
                    currentZone.OnConnected    += OnZoneConnected;
                    currentZone.OnDisconnected += OnZoneDisconnected;

                    if (currentZone.IsConnected) OnZoneConnected();
                }
            }

            ChatClient currentChat = ChatClient.Instance;
            if (!ReferenceEquals(currentChat, _subscribedChat))
            {
                if (_subscribedChat != null)
                    _subscribedChat.OnDisconnected -= OnChatDisconnected;

                _subscribedChat = currentChat;

                if (currentChat != null)
                    currentChat.OnDisconnected += OnChatDisconnected;
            }
        }

        private void OnDisable()
        {
            if (_gsmSubscribed && GameStateManager.Instance != null)
            {
                GameStateManager.Instance.OnStateChanged -= OnGameStateChanged;
                _gsmSubscribed = false;
            }

            if (_subscribedZone != null)
            {
                _subscribedZone.OnConnected    -= OnZoneConnected;
                _subscribedZone.OnDisconnected -= OnZoneDisconnected;
                _subscribedZone = null;
            }

            if (_subscribedChat != null)
            {
                _subscribedChat.OnDisconnected -= OnChatDisconnected;
                _subscribedChat = null;
            }

            StopAllCoroutines();
            _masterPollCoroutine    = null;
            _silenceWatchCoroutine  = null;
            _chatRetryCoroutine     = null;
            _recoveryWatchCoroutine = null;
        }

        // ---------------------------------------------------------------------
        // ZoneClient-Events
        // ---------------------------------------------------------------------

        private void OnZoneConnected()
        {
            Debug.Log("[ConnectionMonitor] Zone verbunden — starte Überwachung.");

            // Wir sind live verbunden — ein noch sichtbares Disconnect-Popup ist jetzt obsolet.
            if (PopupVisible) disconnectPopup.Hide();

            if (_masterPollCoroutine != null) StopCoroutine(_masterPollCoroutine);
            _masterPollCoroutine = StartCoroutine(MasterPollLoop());

            if (_silenceWatchCoroutine != null) StopCoroutine(_silenceWatchCoroutine);
            _silenceWatchCoroutine = StartCoroutine(SilenceWatchLoop());
        }

        /// <summary>
        /// TCP-Drop der Zone-Verbindung — direkt anzeigen statt auf den
        /// Master-Poll-/Silenz-Watch-Fallback zu warten.
        /// </summary>
        private void OnZoneDisconnected()
        {
            Debug.LogWarning("[ConnectionMonitor] Zone-Disconnect erkannt (TCP-Drop).");
            StopMonitoring();
            ShowDisconnect("Verbindung zur Spielzone unterbrochen.", TryReconnectZone, true);
        }

        /// <summary>
        /// Stiller Auto-Reconnect mit Backoff, OHNE Popup — ein kurzer TCP-Blip soll den Chat
        /// nicht dauerhaft wegkippen lassen.
        /// </summary>
        private void OnChatDisconnected()
        {
            if (_chatRetryCoroutine != null) return; // bereits ein Versuch in Arbeit

            Debug.LogWarning("[ConnectionMonitor] Chat-Disconnect erkannt — stiller Auto-Reconnect startet.");
            _chatRetryCoroutine = StartCoroutine(ChatRetryLoop());
        }

        private IEnumerator ChatRetryLoop()
        {
            float delay = chatRetryInitialDelay;

            while (true)
            {
                yield return new WaitForSecondsRealtime(delay);

                ChatClient chat = ChatClient.Instance;
                string token = GameSession.Instance?.Token;
                if (chat == null || string.IsNullOrEmpty(token) || chat.IsConnected)
                    break;

                Debug.Log("[ConnectionMonitor] Chat-Reconnect-Versuch...");
                System.Threading.Tasks.Task task = chat.ConnectAsync(token);
                yield return new WaitUntil(() => task.IsCompleted);

                if (chat.IsConnected)
                {
                    Debug.Log("[ConnectionMonitor] Chat wieder verbunden.");
                    break;
                }

                delay = Mathf.Min(delay * 2f, 60f);
            }

            _chatRetryCoroutine = null;
        }

        // ---------------------------------------------------------------------
        // Master-Status-Poll
        // ---------------------------------------------------------------------

        private IEnumerator MasterPollLoop()
        {
            while (true)
            {
                yield return new WaitForSeconds(masterPollInterval);

                string zoneId = GameSession.Instance?.ZoneId;
                if (string.IsNullOrEmpty(zoneId)) continue;

                using (UnityWebRequest req = UnityWebRequest.Get(MasterStatusUrl))
                {
                    req.timeout = 5;
                    yield return req.SendWebRequest();

                    if (req.result != UnityWebRequest.Result.Success) continue; // Master kurz nicht erreichbar — ignorieren

                    if (IsZoneOfflineInResponse(req.downloadHandler.text, zoneId))
                    {
                        Debug.LogWarning($"[ConnectionMonitor] Zone '{zoneId}' laut Master offline.");
                        StopMonitoring();
                        ShowDisconnect("Zone-Server nicht erreichbar.\nBitte kurz warten.", TryReconnectZone, true);
                    }
                }
            }
        }

        // ---------------------------------------------------------------------
        // WorldState-Silenz-Watch
        // ---------------------------------------------------------------------

        private IEnumerator SilenceWatchLoop()
        {
            // Kurze Initialgrace-Zeit nach Verbindung
            yield return new WaitForSeconds(5f);

            while (true)
            {
                yield return new WaitForSeconds(2f);

                ZoneClient zone = ZoneClient.Instance;
                if (zone == null) yield break;

                float age = zone.WorldStateAgeSeconds;

                if (age > worldStateSilenceThreshold)
                {
                    Debug.LogWarning($"[ConnectionMonitor] Kein WorldState seit {age:F1}s — Zone nicht erreichbar.");
                    StopMonitoring();
                    ShowDisconnect("Verbindung zur Spielzone instabil.\nKeine Daten vom Server.", TryReconnectZone, true);
                }
            }
        }

        // ---------------------------------------------------------------------
        // Reconnect
        // ---------------------------------------------------------------------

        private void TryReconnectZone()
        {
            GameSession session = GameSession.Instance;
            if (session == null) return;

            Debug.Log("[ConnectionMonitor] Versuche Zone-Reconnect...");
            StartCoroutine(ReconnectZoneCoroutine(session.CurrentSectorKey));
        }

        private IEnumerator ReconnectZoneCoroutine(string sectorKey)
        {
            ZoneClient zone = ZoneClient.Instance;
            if (zone == null) yield break;

            // Ist der WorldState wieder frisch (gleiche Metrik wie SilenceWatchLoop), braucht die
            // Verbindung keinen Neuaufbau.
            if (ZoneHealthy(zone))
            {
                Debug.Log("[ConnectionMonitor] Reconnect geklickt, aber Verbindung ist bereits wieder gesund — kein Neuaufbau noetig.");
                OnZoneConnected();
                yield break;
            }

            System.Threading.Tasks.Task cleanup = zone.DisconnectAsync(); // sauber aufraeumen falls noch TCP-haengend
            yield return new WaitUntil(() => cleanup.IsCompleted);

            var task = zone.ConnectAsync(sectorKey);
            yield return new WaitUntil(() => task.IsCompleted);

            // Bei Erfolg uebernimmt OnZoneConnected — hier nur der Fehlerfall.
            if (!task.Result)
            {
                Debug.LogWarning("[ConnectionMonitor] Zone-Reconnect fehlgeschlagen.");
                ShowDisconnect("Reconnect fehlgeschlagen.\nBitte Spiel neu starten.", null, true);
            }
        }

        // ---------------------------------------------------------------------
        // UI
        // ---------------------------------------------------------------------

        /// <summary>
        /// Die DisconnectPopup-Referenz aus dem Inspector kann entweder eine echte Szenen-Instanz
        /// oder noch ein Prefab-Asset sein — PopupVisible/EnsurePopupInstance pruefen/erzeugen
        /// daher analog. Ohne echte Instanz sind activeSelf/Hide/gameObject stumm defekt.
        /// </summary>
        private bool PopupVisible =>
            disconnectPopup != null && disconnectPopup.gameObject.scene.IsValid() && disconnectPopup.gameObject.activeSelf;

        private void EnsurePopupInstance()
        {
            if (disconnectPopup == null || disconnectPopup.gameObject.scene.IsValid()) return;

            Canvas canvas = PersistentUIManager.Instance != null ? PersistentUIManager.Instance.notificationsCanvas : null;
            if (canvas == null) canvas = FindAnyObjectByType<Canvas>();

            if (canvas == null)
            {
                Debug.LogError("[ConnectionMonitor] Kein Canvas gefunden — DisconnectPopup-Instanz kann nicht erzeugt werden.");
                return;
            }

            // worldPositionStays=false: explizit sauber unter den Canvas haengen.
            disconnectPopup = Instantiate(disconnectPopup, canvas.transform, false);
            disconnectPopup.gameObject.SetActive(false);

            Debug.Log("[ConnectionMonitor] disconnectPopup war ein Prefab-Asset — Laufzeit-Instanz unter Canvas erzeugt.");
        }

        private void ShowDisconnect(string reason, System.Action onReconnect, bool replaceExisting = false)
        {
            EnsurePopupInstance();

            if (disconnectPopup == null || !disconnectPopup.gameObject.scene.IsValid())
            {
                Debug.LogError("[ConnectionMonitor] disconnectPopup nicht verfuegbar — Disconnect erkannt, aber keine Anzeige moeglich! Im Inspector zuweisen (Instanz oder Prefab).");
                return;
            }

            if (PopupVisible)
            {
                if (!replaceExisting) return; // Bereits sichtbar — nur einmal zeigen
                disconnectPopup.Hide();       // Bestehenden Hinweis durch den neuen ersetzen
            }

            disconnectPopup.Show(reason, onReconnect);

            if (_recoveryWatchCoroutine != null) StopCoroutine(_recoveryWatchCoroutine);
            _recoveryWatchCoroutine = StartCoroutine(RecoveryWatchLoop());
        }

        /// <summary>
        /// Verbindung gilt wieder als stabil: echt verbunden UND der WorldState kommt wieder
        /// (gleiche Metrik wie SilenceWatchLoop). Bewusst schwerer als reines IsConnected.
        /// </summary>
        private static bool ZoneHealthy(ZoneClient zone) =>
            zone != null && zone.IsConnected && zone.WorldStateAgeSeconds >= 0f && zone.WorldStateAgeSeconds < 2f;

        /// <summary>
        /// Selbstheilung: laeuft nur solange eine Trennungsmeldung sichtbar ist. Sobald die
        /// Verbindung von selbst wieder stabil ist, Popup entfernen & Ueberwachung neu starten,
        /// kein Warten auf einen Reconnect-Klick mehr noetig.
        /// </summary>
        private System.Collections.IEnumerator RecoveryWatchLoop()
        {
            while (PopupVisible)
            {
                yield return new WaitForSecondsRealtime(1f);

                if (ZoneHealthy(ZoneClient.Instance))
                {
                    Debug.Log("[ConnectionMonitor] Verbindung hat sich von selbst erholt — Popup schliessen, Ueberwachung laeuft weiter.");
                    disconnectPopup.Hide();
                    OnZoneConnected();
                    break;
                }
            }

            _recoveryWatchCoroutine = null;
        }

        private void StopMonitoring()
        {
            if (_masterPollCoroutine != null)   { StopCoroutine(_masterPollCoroutine);   _masterPollCoroutine   = null; }
            if (_silenceWatchCoroutine != null) { StopCoroutine(_silenceWatchCoroutine); _silenceWatchCoroutine = null; }
        }

        // ---------------------------------------------------------------------
        // JSON-Hilfsmethode
        // ---------------------------------------------------------------------

        /// <summary>
        /// Prüft ob ein bestimmter zoneId mit Status "offline" im Master-Response steht.
        /// Einfacher String-Vergleich — kein volles JSON-Deserialisieren für Polling.
        /// </summary>
        private static bool IsZoneOfflineInResponse(string json, string zoneId)
        {
            // Erwartetes Format: {"zoneId":"zone-sol-1","status":"offline",...}
            string zonePattern = $"\"zoneId\":\"{zoneId}\"";
            int pos = json.IndexOf(zonePattern, System.StringComparison.Ordinal);
            if (pos < 0) return false; // Zone nicht in der Response — ignorieren

            int entryEnd = json.IndexOf('}', pos); // nur der Eintrag dieser Zone
            int windowEnd = Mathf.Min(pos + 200, entryEnd < 0 ? json.Length : entryEnd);
            string window = json.Substring(pos, windowEnd - pos);
            return window.Contains("\"status\":\"offline\"");
        }
    }
}
