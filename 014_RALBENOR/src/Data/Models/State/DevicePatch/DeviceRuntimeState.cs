namespace RALBENOR.Data.Models.State.DevicePatch;

/// <summary>Immutable whole-device runtime state.</summary>
/// <param name="DeviceId">The device identifier.</param>
/// <param name="IsConnected">Whether the device is currently connected.</param>
/// <param name="IsEnabled">Whether this device participates in routing.</param>
/// <param name="CanBeEnabledByUser">Whether the device can be toggled by the user.</param>
/// <param name="HasFootswitch">Whether the device provides a footswitch action port.</param>
/// <param name="HasMidi">Whether the device supports MIDI.</param>
/// <param name="Firmware">The firmware version, or <see langword="null"/> if unknown.</param>
public sealed record DeviceRuntimeState
{
    /// <summary>
    /// Required at initialization; the flags default to false, so a fresh state reads as
    /// disconnected, disabled and without footswitch or MIDI.
    /// </summary>
    public required string DeviceId { get; init; }
    public bool IsConnected { get; init; }
    public bool IsEnabled { get; init; }
    public bool CanBeEnabledByUser { get; init; }
    public bool HasFootswitch { get; init; }
    public bool HasMidi { get; init; }
    /// <summary>
    /// Null means unknown, and equality treats two unknown firmware values as equal.
    /// </summary>
    public FirmwareVersion? Firmware { get; init; }
}
