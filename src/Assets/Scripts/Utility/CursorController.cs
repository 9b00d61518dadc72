using UnityEngine;

namespace BrasaVia.Utility
{
    /// <summary>Maus-Cursor für Menüs und UI-Szenen.</summary>
    public static class CursorController
    {
        /// <summary>Cursor entsperren und anzeigen.</summary>
        public static void Release()
        {
            // Unlocks and shows the cursor; nothing here restores an earlier lock.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }
}
