/*
 * Passes a title, message and kind to the Notify subscribers; with none subscribed, Show does
 * nothing.
 */
namespace QuadaBex.UI.Services;

public enum NotificationKind
{
    Info,
    Warning,
    Threat
}

public sealed class NotificationService
{
    public event Action<string, string, NotificationKind>? Notify;

    public void Show(string title, string message, NotificationKind kind) => Notify?.Invoke(title, message, kind);
}
