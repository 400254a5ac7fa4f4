/*
 * Each notification gets an expiration, eight seconds when none is given, and is then published on
 * a replay subject. Late subscribers receive up to the last 32 notifications that are under 30
 * seconds old. Dispose ends the stream for all subscribers.
 */
using RALBENOR.Data.Services;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace RALBENOR.Services;

/// <summary>
/// Reactive implementation of the application notification bus.
/// </summary>
public sealed class NotificationService : INotificationService, IDisposable
{
    private static readonly TimeSpan DefaultExpiration = TimeSpan.FromSeconds(8);
    private readonly ReplaySubject<AppNotification> _notifications = new(
        bufferSize: 32,
        window: TimeSpan.FromSeconds(30));

    public IObservable<AppNotification> Notifications => _notifications.AsObservable();

    public void Notify(AppNotification notification)
    {
        // The with expression produces a new value, so the caller's notification keeps its own
        // Expiration.
        var normalized = notification with
        {
            Expiration = notification.Expiration ?? DefaultExpiration,
        };

        _notifications.OnNext(normalized);
    }

    public void Notify(string title, string message, NotificationLevel level)
        => Notify(new AppNotification(title, message, level));

    public void Dispose() => _notifications.Dispose();
}
