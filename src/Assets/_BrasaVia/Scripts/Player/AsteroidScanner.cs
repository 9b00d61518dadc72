/*
 * Each frame counts down the scan cooldown and the HUD result timer, and on an F press tries to
 * scan the asteroid behind TargetingSystem.Instance.CurrentTarget. A scan is refused while the
 * cooldown is running, when no AsteroidContent can be resolved, or when the asteroid is farther
 * than scanRange. Each refusal shows a HUD message and a notification, then returns without
 * starting the cooldown. A successful scan calls Scan on the asteroid, restarts the cooldown and
 * reports either an empty result or the resource name and amount. ShowResult and Update share
 * _resultTimer: ShowResult turns the text on and sets the timer, and Update turns the text off
 * when the timer runs out.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using TMPro;
using BrasaVia.Weapons;
using BrasaVia.Mining;

/// <summary>
/// Scannt den aktuell markierten Asteroiden (TargetingSystem) auf Rohstoffe.
/// Tastenkürzel: F
/// </summary>
public class AsteroidScanner : MonoBehaviour
{
    [Header("Scanner-Einstellungen")]
    [Tooltip("Maximale Scan-Reichweite")]
    public float scanRange = 80f;

    [Tooltip("Cooldown zwischen zwei Scans in Sekunden")]
    public float scanCooldown = 3f;

    [Header("HUD")]
    [Tooltip("Optional: Text-Element für Scan-Ergebnis")]
    public TMP_Text scanResultText;

    [Tooltip("Wie lange das Scan-Ergebnis im HUD angezeigt bleibt")]
    public float resultDisplayTime = 3f;

    private float _cooldownTimer = 0f;
    private float _resultTimer = 0f;
    private TargetingSystem _targeting;

    /// <summary>
    /// Fraction of the cooldown still left: 1 right after a scan and 0 when ready. For example, 1.5
    /// s left of 3 s gives 0.5. A zero cooldown returns 0 instead of dividing by zero, and the
    /// clamp hides the small negative remainder Update can leave.
    /// </summary>
    public float CooldownPercent => scanCooldown > 0f ? Mathf.Clamp01(_cooldownTimer / scanCooldown) : 0f;
    /// <summary>
    /// Can end slightly below zero, because Update subtracts a whole frame's deltaTime from the
    /// last positive value.
    /// </summary>
    public float CooldownRemaining => _cooldownTimer;

    private void Start()
    {
        // Read only once here, so if Instance is null at Start, every later scan reports that no
        // asteroid is marked.
        _targeting = TargetingSystem.Instance;

        if (scanResultText != null)
            scanResultText.gameObject.SetActive(false);

        // Debug: Prüfe ob Targeting gefunden
        Debug.Log($"[AsteroidScanner] TargetingSystem gefunden: {(_targeting != null ? "JA" : "NEIN")}");
    }

    private void Update()
    {
        // Cooldown runterzählen
        if (_cooldownTimer > 0f)
            _cooldownTimer -= Time.deltaTime;

        // Result-Anzeige runterzählen
        if (_resultTimer > 0f)
        {
            _resultTimer -= Time.deltaTime;
            // The text is hidden only on the frame the timer crosses zero; later frames skip this
            // block because the timer is no longer positive.
            if (_resultTimer <= 0f && scanResultText != null)
                scanResultText.gameObject.SetActive(false);
        }

        // Keyboard.current is null when no keyboard is present. wasPressedThisFrame fires once per
        // press, not while the key is held.
        if (Keyboard.current != null && Keyboard.current.fKey.wasPressedThisFrame)
            TryScan();
    }

    private void TryScan()
    {
        // Cooldown prüfen
        if (_cooldownTimer > 0f)
        {
            // Pressing F during the cooldown only reports the time left; it does not reset the
            // timer.
            ShowResult($"Scanner lädt... ({_cooldownTimer:F1}s)", Color.gray);
            BrasaVia.UI.PersistentUIManager.Instance?.ShowNotification(
                $"Scanner lädt... ({_cooldownTimer:F1}s)", BrasaVia.UI.NotificationType.Info, 1.5f);
            return;
        }

        // Aktuelles Target holen
        AsteroidContent asteroid = GetTargetedAsteroid();

        if (asteroid == null)
        {
            ShowResult("Kein Asteroid markiert", Color.gray);
            BrasaVia.UI.PersistentUIManager.Instance?.ShowNotification(
                "Kein Asteroid markiert", BrasaVia.UI.NotificationType.Warning, 2f);
            Debug.Log("[AsteroidScanner] Scan fehlgeschlagen: Kein Asteroid Target");
            return;
        }

        // Entfernung prüfen
        float distance = Vector3.Distance(transform.position, asteroid.transform.position);
        Debug.Log($"[AsteroidScanner] Ship @ {transform.position}, Asteroid @ {asteroid.transform.position}, Distance: {distance:F1}m (Max: {scanRange}m)");
        // Measured between the two transform pivots, not between surfaces, so a large asteroid
        // counts as farther away than its visible edge.
        if (distance > scanRange)
        {
            ShowResult($"Zu weit entfernt ({distance:F0}m / {scanRange:F0}m)", Color.red);
            BrasaVia.UI.PersistentUIManager.Instance?.ShowNotification(
                $"Zu weit entfernt ({distance:F0}m / max {scanRange:F0}m)", BrasaVia.UI.NotificationType.Error, 2.5f);
            Debug.LogWarning($"[AsteroidScanner] Scan fehlgeschlagen: Zu weit ({distance:F0}m > {scanRange}m)");
            return;
        }

        // Scannen
        asteroid.Scan();
        // The cooldown starts only here, after a valid scan; refused attempts never consume it.
        _cooldownTimer = scanCooldown;

        // Ergebnis als universelle Notification anzeigen (rechts oben)
        string resourceName = asteroid.GetResourceName();
        Color resultColor = asteroid.GetScanColor();
        float resultAmount = asteroid.resourceAmount;

        // Debug log
        Debug.Log($"[AsteroidScanner] DEBUG: Type={asteroid.resourceType}, Color={resultColor}, Name={resourceName}");

        // Empty is decided by resourceType; in that branch the name and scan color are used only
        // in the log line.
        if (asteroid.resourceType == AsteroidResourceType.Empty)
        {
            ShowResult("<color=#FF4444>Leer</color>", Color.red);
            BrasaVia.UI.PersistentUIManager.Instance?.ShowNotification(
                "Scan: " + asteroid.gameObject.name + " — Leer",
                BrasaVia.UI.NotificationType.Warning, 3f);
        }
        else
        {
            // F0 rounds the amount, so 42.6 shows as 43 units.
            string content = $"<b>{resourceName}</b>: {resultAmount:F0} Einheiten";
            ShowResult($"Scan: {content}", resultColor);
            BrasaVia.UI.PersistentUIManager.Instance?.ShowNotification(
                $"Scan: {resourceName}  ·  {resultAmount:F0} Einh.",
                BrasaVia.UI.NotificationType.Success, 3f);
        }

        Debug.Log($"[AsteroidScanner] Scan: {resourceName} ({resultAmount:F0}) — {asteroid.gameObject.name}");
    }

    /// <summary>
    /// Das aktuell vom Spieler anvisierte Asteroid (TargetingSystem-Markierung).
    /// </summary>
    private AsteroidContent GetTargetedAsteroid()
    {
        if (_targeting == null)
            return null;

        // Null when nothing is marked, which ends the lookup with null.
        Transform target = _targeting.CurrentTarget;
        if (target == null)
            return null;

        // Direkt auf dem Target-Transform nachsehen
        AsteroidContent content = target.GetComponent<AsteroidContent>();
        if (content != null)
            return content;

        // Fall: Target ist ein Collider auf einem Kind-/Eltern-Objekt
        content = target.GetComponentInParent<AsteroidContent>();
        if (content != null)
            return content;

        // Last fallback searches downward; returns null when no AsteroidContent exists anywhere in
        // the hierarchy.
        content = target.GetComponentInChildren<AsteroidContent>();
        return content;
    }

    private void ShowResult(string message, Color color)
    {
        if (scanResultText == null) return;
        scanResultText.text = message;
        scanResultText.color = color;
        scanResultText.gameObject.SetActive(true);
        // Every message restarts the full display time, so a new message is not hidden early by an
        // older one.
        _resultTimer = resultDisplayTime;
    }

    private void OnDrawGizmosSelected()
    {
        // Scan-Reichweite im Editor zeigen
        Gizmos.color = new Color(0f, 1f, 1f, 0.3f);
        Gizmos.DrawWireSphere(transform.position, scanRange);
    }
}
