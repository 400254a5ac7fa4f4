/*
 * Causes that can be passed to IPoisonStore.Poison; values are implicit, starting at zero for
 * PatchedUniverseCount and rising by one in declaration order.
 */
namespace RALBENOR.Merge.Security;

/// <summary>
/// Because values are positional, inserting a member anywhere but the end renumbers every later
/// member, which changes any integer value already stored or serialized. Numbered members such as
/// PilotDesync2 or ObBurnIn2 are separate members with their own values, not aliases of the
/// unnumbered ones.
/// </summary>
public enum PoisonSource
{
    PatchedUniverseCount,
    SeedStoreUninitialized,
    OutputUniverseCount,
    DispatchDeviceCount,
    ManufacturerNotAllowed,
    DelayedSeedVerification,
    MidiWithoutEntitlement,
    VstChannelLimit,
    LedMappingUniverseSpan,
    RegisteredDeviceCount,
    ManufacturerGateMismatch,
    FaderBaseDeriveLimitFailure,
    SeedFragmentCount,
    PoisonStoreTampered,
    TierChangeDeriveLimitFailure,
    SignatureVerificationFailure,
    LockFileExpiry,
    MidiContributor,
    VstPlugin,
    Forgery,
    LicenseGateSignature,
    IntentionalUniverseDrift,
    BehavioralQuarantine,
    PatchForUnlicensedManufacturer,
    LicenseGateBypassed,
    TierCalibrationTampered,
    LtcSmear,
    AudioFloodGain,
    AudioFloodGainVariant,
    PilotDesync,
    PilotDesync2,
    ObBurnIn,
    ObBurnIn2,
    EntangleSnapshot,
    EntangleSnapshot2,
    PidIntegralWindup,
    PidIntegralWindup2,
    QslaDriftAbsolute,
    CalibrationDecayLockVariant,
    CalibrationDecayLockVariant2,
    CrossTargetFlood,
    CrossTargetCascade
}
