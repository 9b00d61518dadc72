using UnityEngine;

namespace BrasaVia.UI
{
    /// <summary>Obere Menüleiste (Icon-Buttons) im topBarCanvas; die Buttons werden in der Szene verdrahtet.</summary>
    public class TopMenuBarUI : MonoBehaviour
    {
    }
}
