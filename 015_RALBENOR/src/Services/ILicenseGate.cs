using RALBENOR.Data.Enums;

namespace RALBENOR.Services;

/// <summary>
/// Feature limits for the current licence tier; TierChanged pushes each new tier.
/// </summary>
public interface ILicenseGate
{
    LicenseTier CurrentTier { get; }
    IObservable<LicenseTier> TierChanged { get; }

    /// <summary>
    /// Caps on universe and VST channel counts allowed by the current tier.
    /// </summary>
    ushort MaxUniverses { get; }
    uint MaxVstChannels { get; }

    bool CanUseMidi { get; }
    bool CanEditCustomFixtures { get; }
    bool CanSwitchVstBanksAndPrograms { get; }

    uint InputChannelsForSelection { get; }

    /// <summary>Empty list means no manufacturer filtering. Wired into fixture patching with licensing grouping.</summary>
    IReadOnlyList<string> AllowedManufacturers { get; }

    /// <summary>Wired into fixture patching with licensing grouping.</summary>
    bool CanPatchManufacturer(string manufacturerName);

    /// <summary>
    /// Controls whether the promotional banner is shown for the current tier.
    /// </summary>
    bool ShowPelladexBanner { get; }

    /// <summary>
    /// How long LED mapping may run under the current tier.
    /// </summary>
    TimeSpan LedMappingTimeout { get; }
}
