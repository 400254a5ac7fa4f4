using RALBENOR.Output.ProManaged.DinPixie.V2;

namespace RALBENOR.Output.ProManaged.DinPixie.Firmware;

/// <summary>
/// Result of comparing the device's V1 settings block against this build's supported
/// catalogue. Drives the "Restore Old Settings" offer.
///
/// Two surfaces consume it:
///   • the install dialog: <see cref="OffersRestore"/> drives the optional button
///   • the encounter probe at connect-time: <see cref="ShowNeedsRestore"/> drives the warning banner
/// </summary>
public sealed record DinPixieDataCheck(
    IReadOnlyDictionary<DinPixieConfigKey, uint> SettingsToRestore,
    bool SettingsNotComparable,
    bool ShowNeedsRestore,
    bool ShowTooOld = false)
{
    /// <summary>True when there's at least one setting to copy back, or when a restore
    /// is flagged as needed. Drives the Restore Old Settings button.</summary>
    public bool OffersRestore => SettingsToRestore.Count > 0 || ShowNeedsRestore;
}
