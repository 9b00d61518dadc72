/*
 * Per-frame fuel model for the ship: drain is the MouseSteering thrust times fuelDrainPerThrust,
 * plus boostFuelDrain while boosting, clamped to 0..maxFuel and then topped up by optional
 * regeneration. For example, thrust 0.5 with boost drains 0.5×5+20 = 22.5 units per second. Boost
 * comes from holding Space or from RequestBoost, and only while fuel remains.
 */
using UnityEngine;
using UnityEngine.InputSystem;

public class FuelSystem : MonoBehaviour
{
    [Header("Treibstoff")]
    [Tooltip("Maximaler Treibstoffvorrat")]
    public float maxFuel = 1000f;

    [Tooltip("Verbrauch pro Sekunde bei vollem Schub (Thrust = 1)")]
    public float fuelDrainPerThrust = 5f;

    [Tooltip("Zusätzlicher Verbrauch pro Sekunde während Boost")]
    public float boostFuelDrain = 20f;

    [Tooltip("Treibstoff-Regeneration pro Sekunde (0 = keine Regen)")]
    public float fuelRegenRate = 0f;

    public float CurrentFuel   { get; private set; }
    public float MaxFuel       => maxFuel;
    public float FuelPercent   => maxFuel > 0f ? CurrentFuel / maxFuel : 0f;
    public bool  HasFuel       => CurrentFuel > 0f;
    public bool  IsBoostActive { get; private set; }

    private bool         _uiBoostRequested;
    private MouseSteering _steering;

    void Awake()
    {
        CurrentFuel = maxFuel;
        _steering   = GetComponent<MouseSteering>();
    }

    void Update()
    {
        bool spaceHeld = Keyboard.current != null && Keyboard.current.spaceKey.isPressed;
        // HasFuel is checked before this frame's drain, so the frame that empties the tank still
        // counts as boosting.
        IsBoostActive  = (spaceHeld || _uiBoostRequested) && HasFuel;
        // The UI request is consumed every frame, so a UI button must call RequestBoost on each
        // frame to keep boost on.
        _uiBoostRequested = false;

        // Verbrauch
        float drain = (_steering != null ? _steering.CurrentThrust : 0f) * fuelDrainPerThrust;
        if (IsBoostActive) drain += boostFuelDrain;
        CurrentFuel = Mathf.Clamp(CurrentFuel - drain * Time.deltaTime, 0f, maxFuel);

        // Regeneration
        if (fuelRegenRate > 0f && CurrentFuel < maxFuel)
            CurrentFuel = Mathf.Min(CurrentFuel + fuelRegenRate * Time.deltaTime, maxFuel);
    }

    public void RequestBoost()
    {
        _uiBoostRequested = true;
    }

    public void Refuel(float amount)
    {
        CurrentFuel = Mathf.Min(CurrentFuel + amount, maxFuel);
    }

    /// <summary>
    /// Savegame-Load: initialisiert Tank absolut auf den gespeicherten Stand und
    /// spiegelt die gespeicherte Tankgröße als maxFuel auf das Schiff.
    /// </summary>
    public void SetFuel(float current, float max)
    {
        maxFuel     = max;
        // max is assigned first, so the clamp and FuelPercent both use the loaded tank size.
        CurrentFuel = Mathf.Clamp(current, 0f, max);
    }
}
