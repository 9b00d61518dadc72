using UnityEngine;

namespace BrasaVia.Networking
{
    /// <summary>
    /// Chat-Fenster im socialCanvas des PersistentUIManager (sichtbar in Spiel und Hangar, nicht im Tutorial).
    /// </summary>
    public class ChatWindow : MonoBehaviour
    {
    }
}
