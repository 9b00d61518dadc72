namespace BrasaVia.UI
{
    /// <summary>Art einer Toast-Benachrichtigung (bestimmt die Farbe im NotificationToast).</summary>
    public enum NotificationType { Info, Success, Warning, Error }
}
