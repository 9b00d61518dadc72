/*
 * Moves the ship along its own forward axis each frame at a speed built from throttle, boost and
 * fuel, after applying keyboard and mouse input to throttle and rotation. Update runs in a fixed
 * order: boost gauge, then input (skipped while blocked), then movement. A FuelSystem on the same
 * object decides both boost and whether the ship may move. Without one, the ship always has fuel
 * and never boosts.
 */
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Steuerung des Spielerschiffs (liegt auf der Wurzel des Schiffs):
/// W/S regeln den Schub, A/D gieren, bei gehaltener rechter Maustaste steuert die Maus
/// (Empfindlichkeit aus settings_mouseSensitivity). Boost kommt vom FuelSystem daneben.
/// </summary>
public class MouseSteering : MonoBehaviour
{
    [Header("Flug")]
    [Tooltip("Geschwindigkeit bei vollem Schub (Einheiten/Sekunde)")]
    [SerializeField] private float maxSpeed = 60f;
    [Tooltip("Geschwindigkeits-Faktor während Boost")]
    [SerializeField] private float boostMultiplier = 2f;
    [Tooltip("Schub-Änderung pro Sekunde mit W/S")]
    [SerializeField] private float throttleRate = 0.5f;
    [Tooltip("Drehrate mit A/D in Grad/Sekunde")]
    [SerializeField] private float yawRate = 45f;
    [Tooltip("Grad pro Pixel Mausbewegung bei Empfindlichkeit 1")]
    [SerializeField] private float mouseDegreesPerPixel = 0.1f;

    [Header("Boost-Anzeige")]
    [Tooltip("Verbrauch der Boost-Anzeige pro Sekunde")]
    [SerializeField] private float boostDrainRate = 0.25f;
    [Tooltip("Erholung der Boost-Anzeige pro Sekunde")]
    [SerializeField] private float boostRechargeRate = 0.1f;

    /// <summary>Menüs und Respawn sperren die Steuerung.</summary>
    public bool IsInputBlocked { get; set; }
    /// <summary>Schub 0..1.</summary>
    public float CurrentThrust { get; private set; }
    /// <summary>Rechte Maustaste gehalten: Maussteuerung aktiv.</summary>
    public bool IsSteeringHeld { get; private set; }
    public bool IsBoostActive => _fuel != null && _fuel.IsBoostActive;
    /// <summary>Boost-Anzeige 0..1.</summary>
    public float BoostLevel { get; private set; } = 1f;

    private FuelSystem _fuel;

    private void Awake()
    {
        _fuel = GetComponent<FuelSystem>();
    }

    public void SetThrust(float value) => CurrentThrust = Mathf.Clamp01(value);

    private void Update()
    {
        float dt = Time.deltaTime;
        // The gauge drains while FuelSystem reports boost and refills otherwise, clamped to 0..1.
        // At the defaults a full gauge empties in 4 s and refills in 10 s. It is only reported and
        // does not limit speed.
        BoostLevel = IsBoostActive
            ? Mathf.Max(0f, BoostLevel - boostDrainRate * dt)
            : Mathf.Min(1f, BoostLevel + boostRechargeRate * dt);

        // Reset every frame so the flag stays false while input is blocked or the button is up.
        IsSteeringHeld = false;
        if (!IsInputBlocked) ReadInput(dt);

        bool hasFuel = _fuel == null || _fuel.HasFuel;
        // Example: thrust 0.5 with boost gives 60 × 0.5 × 2 = 60 units per second. Without fuel
        // the speed is zero at any thrust.
        float speed = hasFuel ? maxSpeed * CurrentThrust * (IsBoostActive ? boostMultiplier : 1f) : 0f;
        transform.position += transform.forward * speed * dt;
    }

    private void ReadInput(float dt)
    {
        Keyboard kb = Keyboard.current;
        if (kb != null)
        {
            if (kb.wKey.isPressed) SetThrust(CurrentThrust + throttleRate * dt);
            if (kb.sKey.isPressed) SetThrust(CurrentThrust - throttleRate * dt);
            // Holding A and D together cancels to zero, so no rotation is applied.
            float yaw = (kb.dKey.isPressed ? 1f : 0f) - (kb.aKey.isPressed ? 1f : 0f);
            if (yaw != 0f) transform.Rotate(0f, yaw * yawRate * dt, 0f, Space.Self);
        }

        Mouse mouse = Mouse.current;
        if (mouse == null || !mouse.rightButton.isPressed) return;
        IsSteeringHeld = true;
        float sensitivity = PlayerPrefs.GetFloat("settings_mouseSensitivity", 1f);
        Vector2 delta = mouse.delta.ReadValue() * mouseDegreesPerPixel * sensitivity;
        // Mouse up gives a negative X rotation and so pitches the nose up, and mouse right yaws
        // right. For example, 20 px at sensitivity 1 turns 2 degrees.
        transform.Rotate(-delta.y, delta.x, 0f, Space.Self);
    }
}
