namespace RALBENOR.ViewModels.Firmware;

/// <summary>
/// Device-specific firmware import settings and instruction-card art.
/// </summary>
public sealed record class FirmwareDeviceProfile(
    string Name,
    string ArtFile,
    string FileExtension,
    string ImportHint)
{
    /// <summary>
    /// Compiled device art embedded in the Avalonia desktop app.
    /// </summary>
    public string ArtPath => "avares://RALBENOR.Avalonia/Assets/Icons/Devices/" + ArtFile;
}
