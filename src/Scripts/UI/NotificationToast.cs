/*
 * Shows short colored message toasts that fade in, stay for a given time and fade out, several at
 * once inside a shared container. Show takes a toast GameObject from a pool filled in Start, sets
 * its text and color, adds it to _activeToasts and runs AnimateToast. The coroutine is stored in
 * _animations so that eviction can stop it. When the active count reaches maxSimultaneousToasts,
 * the oldest toast is cut off and recycled before the new one appears. Finished and evicted toasts
 * return to the pool deactivated, and the container is hidden whenever no toast is active.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections;
using System.Collections.Generic;

namespace BrasaVia.UI
{
    /// <summary>
    /// NotificationToast — Kleine Fade-In/Out Benachrichtigungen wie in MMOs/Browser Games.
    /// Unterstützt Queue, Pooling und verschiedene Typen (Info/Success/Warning/Error).
    /// </summary>
    public class NotificationToast : MonoBehaviour
    {
        [Header("UI References")]
        [Tooltip("Container für Toast-Messages (Vertical Layout Group)")]
        public Transform toastContainer;
        
        [Tooltip("Prefab für einzelne Toast-Nachricht")]
        public GameObject toastPrefab;
        
        [Header("Animation Settings")]
        [Tooltip("Fade-In Dauer (Sekunden)")]
        public float fadeInDuration = 0.3f;
        
        [Tooltip("Fade-Out Dauer (Sekunden)")]
        public float fadeOutDuration = 0.5f;
        
        [Tooltip("Vertical Spacing zwischen Toasts")]
        public float toastSpacing = 10f;
        
        [Header("Color Scheme")]
        public Color colorInfo    = new Color(0.3f, 0.6f, 1f);
        public Color colorSuccess = new Color(0.2f, 0.8f, 0.3f);
        public Color colorWarning = new Color(1f, 0.8f, 0.2f);
        public Color colorError   = new Color(0.9f, 0.2f, 0.2f);
        
        [Header("Pooling Settings")]
        [Tooltip("Maximale Anzahl gleichzeitiger Toasts")]
        public int maxSimultaneousToasts = 5;
        
        [Tooltip("Pool-Größe (vorinstanziierte Toasts)")]
        public int poolSize = 10;
        
        /// <summary>
        /// A FIFO of inactive toast instances. It grows past poolSize when GetToastFromPool has to
        /// create extra ones.
        /// </summary>
        private Queue<GameObject> _toastPool = new Queue<GameObject>();
        /// <summary>
        /// Visible toasts in the order they were shown, so index 0 is the oldest.
        /// </summary>
        private List<GameObject> _activeToasts = new List<GameObject>();
        /// <summary>
        /// Maps each toast to its running animation so that Show can stop it before recycling the
        /// toast.
        /// </summary>
        private Dictionary<GameObject, Coroutine> _animations = new Dictionary<GameObject, Coroutine>();

        private void Start()
        {
            // The pool is built first, then the container is hidden because no toast is active
            // yet. The pooled instances are children of that container.
            InitializePool();
            UpdateContainerVisibility();
        }

        /// <summary>
        /// Initialisiert Object-Pool für Toasts.
        /// </summary>
        private void InitializePool()
        {
            // If either reference is missing, the pool stays empty. GetToastFromPool then returns
            // null, and Show logs a warning and skips the message.
            if (toastPrefab == null || toastContainer == null)
            {
                Debug.LogError("[NotificationToast] Toast-Prefab oder Container nicht zugewiesen!");
                return;
            }
            
            for (int i = 0; i < poolSize; i++)
            {
                GameObject toast = Instantiate(toastPrefab, toastContainer);
                toast.SetActive(false);
                _toastPool.Enqueue(toast);
            }
            
            Debug.Log($"[NotificationToast] Pool initialisiert mit {poolSize} Toasts.");
        }

        /// <summary>
        /// Zeigt Toast-Benachrichtigung.
        /// </summary>
        public void Show(string message, NotificationType type = NotificationType.Info, float duration = 3f)
        {
            // Entferne ältesten Toast wenn Maximum erreicht
            if (_activeToasts.Count >= maxSimultaneousToasts)
            {
                // Example: with maxSimultaneousToasts 5 and five toasts visible, a sixth call
                // removes the first one at once, without its fade-out.
                GameObject oldestToast = _activeToasts[0];
                _activeToasts.RemoveAt(0);
                if (_animations.TryGetValue(oldestToast, out var oldAnimation)) StopCoroutine(oldAnimation);
                ReturnToPool(oldestToast);
            }
            
            GameObject toast = GetToastFromPool();
            if (toast == null)
            {
                Debug.LogWarning("[NotificationToast] Pool leer und maxSimultaneousToasts erreicht!");
                return;
            }
            
            // Setup Toast
            var messageText = toast.GetComponentInChildren<TextMeshProUGUI>(true);
            // The label is searched with includeInactive set to true, because the toast is still
            // deactivated here. The background Image must sit on the toast root.
            var bgImage = toast.GetComponent<Image>();
            if (messageText != null)
                messageText.text = message;
            if (bgImage != null)
                bgImage.color = GetColorForType(type);
            
            // CanvasGroup für Fade-Animation
            var canvasGroup = toast.GetComponent<CanvasGroup>();
            // A CanvasGroup is added once if the prefab lacks one. It stays on the instance for
            // later reuse.
            if (canvasGroup == null)
                canvasGroup = toast.AddComponent<CanvasGroup>();
            
            toast.SetActive(true);
            _activeToasts.Add(toast);
            UpdateContainerVisibility(); // Toast-Liste hat sich geändert -> Container ggf. einblenden
            
            // This overwrites any earlier entry for a reused instance, so the dictionary holds its
            // latest coroutine.
            _animations[toast] = StartCoroutine(AnimateToast(toast, canvasGroup, duration));
        }

        /// <summary>
        /// Fade-In → Wait → Fade-Out Animation.
        /// </summary>
        private IEnumerator AnimateToast(GameObject toast, CanvasGroup canvasGroup, float duration)
        {
            // Fade-In
            float elapsed = 0f;
            // Lerp clamps its factor, so the last frame never pushes alpha past 1. With
            // fadeInDuration 0 the loop is skipped and alpha is set directly.
            while (elapsed < fadeInDuration)
            {
                elapsed += Time.deltaTime;
                canvasGroup.alpha = Mathf.Lerp(0f, 1f, elapsed / fadeInDuration);
                yield return null;
            }
            canvasGroup.alpha = 1f;
            
            // Hold
            yield return new WaitForSeconds(duration);
            
            // Fade-Out
            elapsed = 0f;
            while (elapsed < fadeOutDuration)
            {
                elapsed += Time.deltaTime;
                canvasGroup.alpha = Mathf.Lerp(1f, 0f, elapsed / fadeOutDuration);
                yield return null;
            }
            canvasGroup.alpha = 0f;
            
            // Cleanup
            _activeToasts.Remove(toast);
            // This is reached only when the coroutine runs to the end. An evicted toast was
            // already removed and pooled by Show.
            ReturnToPool(toast);
            UpdateContainerVisibility();
        }

        /// <summary>
        /// Holt Toast aus Pool oder instanziiert neu.
        /// </summary>
        private GameObject GetToastFromPool()
        {
            if (_toastPool.Count > 0)
            {
                return _toastPool.Dequeue();
            }
            
            // Pool leer → Neue Instanz
            if (toastPrefab != null && toastContainer != null)
            {
                // Extra instances made here join the pool when they are returned, so the pool ends
                // up as large as the most toasts ever needed at once.
                GameObject newToast = Instantiate(toastPrefab, toastContainer);
                newToast.SetActive(false);
                Debug.LogWarning("[NotificationToast] Pool war leer, erstelle neuen Toast.");
                return newToast;
            }
            
            return null;
        }

        /// <summary>
        /// Gibt Toast zurück zum Pool.
        /// </summary>
        private void ReturnToPool(GameObject toast)
        {
            // Deactivating also hides the toast. Its alpha is left as it is and is set again by
            // the next AnimateToast.
            toast.SetActive(false);
            _toastPool.Enqueue(toast);
        }

        /// <summary>
        /// Farbe je nach Notification-Typ.
        /// </summary>
        private Color GetColorForType(NotificationType type)
        {
            switch (type)
            {
                case NotificationType.Info:    return colorInfo;
                case NotificationType.Success: return colorSuccess;
                case NotificationType.Warning: return colorWarning;
                case NotificationType.Error:   return colorError;
                // Any value outside the four listed types gets white.
                default:                       return Color.white;
            }
        }
        
        /// <summary>
        /// Container nur anzeigen, solange Toasts aktiv sind.
        /// </summary>
        private void UpdateContainerVisibility()
        {
            if (toastContainer != null)
                toastContainer.gameObject.SetActive(_activeToasts.Count > 0);
        }
    }
}
