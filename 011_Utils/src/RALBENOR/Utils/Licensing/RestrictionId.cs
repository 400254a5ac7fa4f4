namespace RALBENOR.Utils.Licensing;

/// <summary>
/// Which tier limit a value is for. The id also goes into the key derivation of
/// <see cref="DeriveLimit"/>, so each restriction has its own key.
/// </summary>
public enum RestrictionId
{
    MaxUniverses,
    MaxVstChannels,
    MaxVstDevices,
    CanUseMidi,
    MidiAllowedManufacturers,
    CanEditCustomFixtures,
    CanSwitchVstBanksAndPrograms,
    InputChannelsForSelection,
    AllowedManufacturers,
    ImportedFixtureCap,
    ShowPelladexBanner
}
