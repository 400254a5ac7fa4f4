namespace RALBENOR.ViewModels.Firmware;

/// <summary>
/// One firmware import option offered for a device.
/// </summary>
public sealed record class FirmwareOption(
    string Label,
    string Version,
    string? Detail = null);
