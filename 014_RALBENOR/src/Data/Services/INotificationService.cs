/*
 * Contract for posting notifications, either prebuilt or built from a title, message and level,
 * and for observing them all as one stream.
 */
using RALBENOR.Data.Enums;
using Splat;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace RALBENOR.Data.Services;

/// <summary>
/// Info shares Information's value, so the two names compare equal.
/// </summary>
public enum NotificationLevel { Information, Success, Warning, Error, Midi, Info = Information }

public enum NotificationMode { Icon, Svg }

public interface INotificationService
{
    void Notify(AppNotification notification);

    void Notify(string title, string message, NotificationLevel level = NotificationLevel.Information);

    IObservable<AppNotification> Notifications { get; }
}
