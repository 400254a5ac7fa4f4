/*
 * Adapts the firmware-history interface to the settings store: every member forwards to a matching
 * IAppSettings getter or setter, so no state lives here beyond the store reference.
 */
#nullable enable
using RALBENOR.Data;
using RALBENOR.Output.ProManaged.DinPixie.Firmware;

namespace RALBENOR.Services;

/// <summary>The desktop <see cref="IDinPixieFirmwareHistory"/>: reads and writes the per-USB-serial firmware
/// history through <see cref="IAppSettings"/> (the global settings store) on demand.</summary>
public sealed class AppSettingsDinPixieFirmwareHistory : IDinPixieFirmwareHistory
{
    private readonly IAppSettings _settings;

    public AppSettingsDinPixieFirmwareHistory(IAppSettings settings)
    {
        // Rejecting null here means every forwarding member can use _settings without its own
        // check.
        _settings = settings ?? throw new System.ArgumentNullException(nameof(settings));
    }

    public DinPixieFirmwareSeen LastSeen(string usbSerial) => _settings.GetDinPixieFirmwareSeen(usbSerial);

    public void Record(string usbSerial, DinPixieFirmwareSeen seen) => _settings.SetDinPixieFirmwareSeen(usbSerial, seen);

    public bool IsWriteInProgress(string usbSerial) => _settings.GetDinPixieFirmwareWriteInProgress(usbSerial);

    public void SetWriteInProgress(string usbSerial, bool inProgress) =>
        _settings.SetDinPixieFirmwareWriteInProgress(usbSerial, inProgress);

    /// <summary>
    /// Keyed by unit folder, not USB serial like the members above.
    /// </summary>
    public string? PendingRestore(string unitFolder) => _settings.GetDinPixiePendingRestore(unitFolder);

    public void SetPendingRestore(string unitFolder, string? backupPath) =>
        _settings.SetDinPixiePendingRestore(unitFolder, backupPath);

    /// <summary>
    /// Passes through to the store's flush, since this class buffers no writes itself.
    /// </summary>
    public void FlushPendingSave() => _settings.FlushPendingSave();
}
