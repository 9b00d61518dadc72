namespace BrasaVia.UI
{
    /// <summary>Wann ein Menü-Button oder Sub-Menü-Eintrag sichtbar ist; Always ist der Standard.</summary>
    public enum MenuContext { Always = 0, SpaceOnly, DockedOnly }
}
