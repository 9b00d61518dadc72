using UnityEngine;
using UnityEngine.UI;

namespace BrasaVia.UI
{
    /// <summary>
    /// Basis-Klasse für alle navigierbaren Panels mit Push/Pop Navigation
    /// </summary>
    public abstract class NavigablePanel : MonoBehaviour
    {
        [Header("Navigation (Optional)")]
        [Tooltip("Back-Button in diesem Panel (optional, zusätzlich zu globalem)")]
        [SerializeField] protected Button localBackButton;
        
        [Tooltip("Close-Button in diesem Panel (optional, zusätzlich zu globalem)")]
        [SerializeField] protected Button localCloseButton;
        
        [Header("Settings")]
        [Tooltip("Panel schließt sich automatisch wenn neues Panel geöffnet wird?")]
        [SerializeField] protected bool autoHideOnPush = true;
        
        protected bool _isShowing;
        
        #region Lifecycle
        
        /// <summary>
        /// Subclasses that override Start must call base.Start, or the local buttons stay unwired.
        /// </summary>
        protected virtual void Start()
        {
            // Lokale Navigation-Buttons optional verdrahten
            if (localBackButton != null)
                localBackButton.onClick.AddListener(GoBack);
            
            if (localCloseButton != null)
                localCloseButton.onClick.AddListener(Close);
        }
        
        #endregion
        
        #region Navigation
        
        /// <summary>
        /// Panel anzeigen (push to stack)
        /// </summary>
        public virtual void Show()
        {
            // A repeated Show does nothing, so the panel is never pushed twice.
            if (_isShowing) return;
            
            // Push zu Navigations-Stack
            UINavigationStack.Instance?.PushPanel(gameObject);
            
            _isShowing = true;
            OnShow();
        }
        
        /// <summary>
        /// Panel schließen (pop from stack)
        /// </summary>
        public virtual void Close()
        {
            // A Close while not showing does nothing. This prevents popping an entry that belongs
            // to another panel.
            if (!_isShowing) return;
            
            // Pop vom Navigations-Stack
            UINavigationStack.Instance?.PopPanel();
            
            _isShowing = false;
            OnHide();
        }
        
        /// <summary>
        /// Zurück-Navigation (einen Schritt zurück)
        /// </summary>
        public virtual void GoBack()
        {
            // Going back is currently the same as closing. Subclasses can override this to
            // navigate differently.
            Close();
        }
        
        #endregion
        
        #region Virtual Methods
        
        /// <summary>
        /// Wird aufgerufen wenn Panel angezeigt wird
        /// Override für Custom-Logik (Animationen, Daten laden, etc.)
        /// </summary>
        protected virtual void OnShow()
        {
        }
        
        /// <summary>
        /// Wird aufgerufen wenn Panel versteckt wird
        /// Override für Cleanup
        /// </summary>
        protected virtual void OnHide()
        {
        }
        
        #endregion
        
        #region Utility
        
        /// <summary>
        /// Panel ist aktuell sichtbar?
        /// </summary>
        public bool IsShowing() => _isShowing;
        
        #endregion
    }
}
