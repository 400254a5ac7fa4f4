using RALBENOR.Data.Models.Devices;
using RALBENOR.Data.Services;
using RALBENOR.Output.DeviceRegistry;

namespace RALBENOR.Services;

/// <summary>
///     Watches the device registry and shows a toast when an output device connects. Clicking the
///     toast opens the device's page.
/// </summary>
public sealed class DeviceConnectedToasts : IDisposable
{
    private readonly IDeviceRegistry registry;
    private readonly INotificationService notifications;
    private readonly Action<ResolvedDevice> openDevice;
    private readonly Func<ResolvedDevice, bool> shouldShow;
    private readonly HashSet<string> connected = new(StringComparer.Ordinal);
    private readonly object gate = new();

    public DeviceConnectedToasts(IDeviceRegistry registry,
        INotificationService notifications,
        Action<ResolvedDevice> openDevice,
        Func<ResolvedDevice, bool> shouldShow)
    {
        this.registry = registry;
        this.notifications = notifications;
        this.openDevice = openDevice;
        this.shouldShow = shouldShow;

        // Devices already connected when the toasts are wired raise no toast.
        Remember(registry.Snapshot);
        this.registry.SnapshotChanged += OnSnapshotChanged;
    }

    private static bool IsConnected(ResolvedDevice device) =>
        device.ConnectionState == DeviceConnectionState.Connected;

    private void Remember(DeviceSnapshot snapshot)
    {
        lock (gate)
        {
            connected.Clear();
            foreach (var device in snapshot.Devices.Where(IsConnected))
            {
                connected.Add(device.DeviceId);
            }
        }
    }

    private void OnSnapshotChanged(DeviceSnapshot snapshot)
    {
        var arrived = new List<ResolvedDevice>();
        lock (gate)
        {
            var current = snapshot.Devices.Where(IsConnected).ToList();
            // Only a device that was not connected in the previous snapshot counts as arrived.
            arrived.AddRange(current.Where(device => !connected.Contains(device.DeviceId)));
            connected.Clear();
            foreach (var device in current)
            {
                connected.Add(device.DeviceId);
            }
        }

        foreach (var device in arrived)
        {
            if (shouldShow(device))
            {
                notifications.Notify(BuildConnectedNotification(device));
            }
        }
    }

    private AppNotification BuildConnectedNotification(ResolvedDevice device)
    {
        // The card click runs the primary action, which opens the device's page.
        IReadOnlyList<NotificationAction> actions =
        [
            new NotificationAction("DeviceConnectedOpen", () => openDevice(device), true, false)
        ];
        return new AppNotification("DeviceConnectedTitle",
            device.DisplayName,
            NotificationLevel.Success,
            null,
            [device.DisplayName],
            actions);
    }

    public void Dispose()
    {
        registry.SnapshotChanged -= OnSnapshotChanged;
    }
}
