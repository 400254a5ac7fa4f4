namespace RALBENOR.Services;

using RALBENOR.Data.Services;
using RALBENOR.Output.Firmware;

/// <summary>
/// The consumer acting on <see cref="IDeviceInterrogationService"/>'s
/// <see cref="IDeviceInterrogationService.FirmwareUpdateAvailable"/> rather than leaving it
/// unobserved: posts a notification naming the device model and both versions, "Update
/// Now" opening the firmware page.
/// </summary>
public sealed class FirmwareNotificationHandler : IDisposable
{
    private readonly IDeviceInterrogationService interrogation;
    private readonly INotificationService notifications;
    private readonly Action<string>? navigateToFirmware;

    public FirmwareNotificationHandler(
        IDeviceInterrogationService interrogation,
        INotificationService notifications,
        Action<string>? navigateToFirmware = null)
    {
        this.interrogation = interrogation;
        this.notifications = notifications;
        this.navigateToFirmware = navigateToFirmware;
        // The subscription lives until Dispose; skipping Dispose keeps this handler reachable from
        // the service.
        this.interrogation.FirmwareUpdateAvailable += this.OnFirmwareUpdateAvailable;
    }

    private void OnFirmwareUpdateAvailable(FirmwareUpdateInfo info)
    {
        // Message args go in order: display name, current version, latest version.
        this.notifications.Notify(new AppNotification(
            "FirmwareUpdateAvailable",
            "FirmwareUpdateAvailableDescription",
            Level: NotificationLevel.Information,
            Expiration: TimeSpan.FromSeconds(30),
            MessageArgs: [info.DisplayName, info.Current.ToString(), info.Latest.ToString()],
            Actions: new List<NotificationAction>
            {
                // "Later" only dismisses
                new("UpdateLater", () => { }),
                // "Update Now" opens the firmware page for this device
                new("FirmwareUpdateNow", () => this.navigateToFirmware?.Invoke(info.DeviceId), IsPrimary: true),
            }));
    }

    public void Dispose()
    {
        // Unsubscribes so later events no longer post notifications for a disposed handler.
        this.interrogation.FirmwareUpdateAvailable -= this.OnFirmwareUpdateAvailable;
    }
}
