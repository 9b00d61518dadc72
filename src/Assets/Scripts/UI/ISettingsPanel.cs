using System;

namespace BrasaVia.UI
{
    /// <summary>
    /// Ein Settings-Panel unter dem FSMenuController: lädt seine Werte beim Anzeigen,
    /// meldet ungespeicherte Änderungen und wird über den Footer übernommen oder zurückgesetzt.
    /// </summary>
    public interface ISettingsPanel
    {
        bool HasUnsavedChanges { get; }
        event Action<bool> OnDirtyChanged;
        void Apply();
        void RestoreDefaults();
    }
}
