using UnityEngine;

namespace BrasaVia.UI
{
    /// <summary>
    /// Automatically removes this GameObject from the indicator list when it's destroyed.
    /// </summary>
    public class IndicatorAutoRemove : MonoBehaviour
    {
        /// <summary>
        /// Skipped when no IndicatorManager instance exists, so destroying an indicator never
        /// requires a manager.
        /// </summary>
        private void OnDestroy()
        {
            // Remove from indicator list when destroyed
            if (IndicatorManager.Instance != null)
            {
                IndicatorManager.Instance.RemoveIndicator(gameObject);
            }
        }
    }
}
