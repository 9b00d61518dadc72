namespace BrasaVia.UI
{
    /// <summary>Hauptleisten-Buttons des Fullscreen-Menüs.</summary>
    public enum MenuButtonType { Navigation, Combat, Scanner, Station, Hangar, Trading, Ship, Settings, Logout }
}
