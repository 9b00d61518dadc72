// Unity engine stand-in for BrasaVia: LocalizedString — a reference to a table entry, resolved in the selected
// locale; StringChanged is raised when a handler subscribes and whenever the locale changes.
using System;
using System.Collections.Generic;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization
{
    [Serializable]
    public class LocalizedString
    {
        public delegate void ChangeHandler(string value);

        [SerializeField] private TableReference m_TableReference;
        [SerializeField] private TableEntryReference m_TableEntryReference;
        [NonSerialized] private IList<object> m_Arguments;
        [NonSerialized] private ChangeHandler m_Changed;

        public LocalizedString() { }

        public LocalizedString(TableReference tableReference, TableEntryReference entryReference)
        {
            m_TableReference = tableReference;
            m_TableEntryReference = entryReference;
        }

        public TableReference TableReference
        {
            get => m_TableReference;
            set { m_TableReference = value; RefreshString(); }
        }

        public TableEntryReference TableEntryReference
        {
            get => m_TableEntryReference;
            set { m_TableEntryReference = value; RefreshString(); }
        }

        public void SetReference(TableReference table, TableEntryReference entry)
        {
            m_TableReference = table;
            m_TableEntryReference = entry;
            RefreshString();
        }

        /// <summary>Format arguments ({0}, {1} …) used when GetLocalizedString gets none.</summary>
        public IList<object> Arguments { get => m_Arguments; set => m_Arguments = value; }

        public bool IsEmpty => m_TableReference.ReferenceType == TableReference.Type.Empty
                               || m_TableEntryReference.ReferenceType == TableEntryReference.Type.Empty;

        public string GetLocalizedString() => Resolve(m_Arguments);
        public string GetLocalizedString(params object[] arguments) => Resolve(arguments);
        public string GetLocalizedString(IList<object> arguments) => Resolve(arguments);

        private string Resolve(IList<object> arguments)
        {
            if (IsEmpty) return "";
            return LocalizationSettings.StringDatabase.GetLocalizedString(m_TableReference, m_TableEntryReference, arguments);
        }

        /// <summary>Raised with the current text when a handler subscribes and after every locale change.</summary>
        public event ChangeHandler StringChanged
        {
            add
            {
                if (value == null) return;
                m_Changed += value;
                LocalizationSettings.LocaleChangedInternal -= OnLocaleChanged;
                LocalizationSettings.LocaleChangedInternal += OnLocaleChanged;
                // The text is resolved here at once and handed to the new handler before the
                // accessor returns; Unity's package can load the string table asynchronously and
                // then call the handler only after loading finishes.
                if (!IsEmpty) value(GetLocalizedString());
            }
            remove
            {
                m_Changed -= value;
                if (m_Changed == null) LocalizationSettings.LocaleChangedInternal -= OnLocaleChanged;
            }
        }

        /// <summary>Raises StringChanged again (e.g. after Arguments changed); false if nobody listens.</summary>
        public bool RefreshString()
        {
            if (m_Changed == null || IsEmpty) return false;
            m_Changed(GetLocalizedString());
            return true;
        }

        private void OnLocaleChanged() => RefreshString();

        public override string ToString() => $"[{m_TableReference.TableCollectionName}]{m_TableEntryReference.Key}";
    }
}
