// Unity engine stand-in for BrasaVia: the LocalizeStringEvent component. While enabled it follows its
// StringReference and hands every new text to OnUpdateString (wired to a text's setter, as the editor does).
using System;
using UnityEngine.Events;
using UnityEngine.Localization.Events;

namespace UnityEngine.Localization.Events
{
    [Serializable]
    public class UnityEventString : UnityEvent<string> { }
}

namespace UnityEngine.Localization.Components
{
    public class LocalizeStringEvent : MonoBehaviour
    {
        [SerializeField] private LocalizedString m_StringReference = new LocalizedString();
        [SerializeField] private UnityEventString m_UpdateString = new UnityEventString();
        [NonSerialized] private LocalizedString m_Subscribed;

        public LocalizedString StringReference
        {
            get => m_StringReference;
            set
            {
                Unsubscribe();
                m_StringReference = value;
                if (isActiveAndEnabled) Subscribe();
            }
        }

        public UnityEventString OnUpdateString
        {
            get => m_UpdateString;
            set => m_UpdateString = value;
        }

        /// <summary>Resolves the string again (with its current Arguments) and raises OnUpdateString.</summary>
        public void RefreshString() => m_StringReference?.RefreshString();

        protected virtual void OnEnable() => Subscribe();
        protected virtual void OnDisable() => Unsubscribe();

        protected virtual void UpdateString(string value) => m_UpdateString?.Invoke(value);

        private void Subscribe()
        {
            if (m_Subscribed != null || m_StringReference == null) return;
            m_Subscribed = m_StringReference;
            m_Subscribed.StringChanged += UpdateString;
        }

        private void Unsubscribe()
        {
            if (m_Subscribed == null) return;
            m_Subscribed.StringChanged -= UpdateString;
            m_Subscribed = null;
        }
    }
}
