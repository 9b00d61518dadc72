using UnityEngine;

namespace BrasaVia.UI
{
    /// <summary>
    /// Schiffs-Hotbar im combatCanvas. Die Tasten 1–9 schaltet WeaponSlotsUI, nicht diese Leiste.
    /// </summary>
    public class ShipHotbar : MonoBehaviour
    {
    }
}
