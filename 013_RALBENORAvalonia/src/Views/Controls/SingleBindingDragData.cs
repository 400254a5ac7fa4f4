namespace RALBENOR.Avalonia.Views.Controls;

/// <summary>
/// Payload carried by the drag on a device's drag tile: identity of the device the grabbed
/// connection belongs to, plus its universe.
/// </summary>
/// <param name="DeviceId">
/// <see cref="RALBENOR.Data.DeviceMetadata.Id"/> of the device.
/// </param>
/// <param name="DeviceName">
/// The device's user-facing <see cref="RALBENOR.Data.DeviceMetadata.DisplayName"/>.
/// </param>
public sealed record SingleBindingDragData(
    string DeviceId,
    string DeviceName,
    ushort CurrentRalbenorUniverse
);
