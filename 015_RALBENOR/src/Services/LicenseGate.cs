/*
 * Turns the current license tier into feature limits and flags by reconstructing a primary seed
 * and deriving one value per restriction. It recomputes whenever the license service publishes a
 * tier, then republishes that tier through its own subject, so subscribers read already-updated
 * properties. A five-minute timer rechecks binary integrity. That check, and a negative universe
 * or VST limit, are reported to an optional poison store. Each recompute writes either a full
 * baseline or only the changed values to a debug log. Dispose stops the timer and then releases
 * the subscription and the subject.
 */
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using RALBENOR.Data.Enums;
using RALBENOR.Merge.Security;
using RALBENOR.Utils;
using RALBENOR.Utils.Licensing;

namespace RALBENOR.Services;

/// <summary>
/// Reactive façade over <see cref="ILicenseService"/> exposing the feature flags
/// and limits derived from the current license tier.
/// </summary>
public sealed class LicenseGate : ILicenseGate, IDisposable
{
    /// <summary>
    /// A BehaviorSubject keeps the latest tier, so CurrentTier reads synchronously and each new
    /// TierChanged subscriber immediately receives the current value.
    /// </summary>
    private readonly BehaviorSubject<LicenseTier> _tierSubject;
    private readonly CompositeDisposable _disposables = new();
    private readonly ISeedStore _seedStore;
    /// <summary>
    /// Optional; when null, neither failed derivations nor integrity failures are reported
    /// anywhere.
    /// </summary>
    private IPoisonStore? _poisonStore;
    private Timer? _poisonTimer;

    public LicenseGate(ILicenseService licenseService, ISeedStore seedStore, IPoisonStore? poisonStore = null)
    {
        _seedStore = seedStore;
        _poisonStore = poisonStore;
        // The subject is seeded and the properties are computed before subscribing to the service,
        // so every property holds a derived value before any tier event arrives.
        _tierSubject = new BehaviorSubject<LicenseTier>(licenseService.CurrentTier);
        RecomputeFromTier(licenseService.CurrentTier);
        // The subscription is added before the subject, so disposing the composite unsubscribes
        // from the service before the subject itself is disposed.
        _disposables.Add(licenseService.Tier.Subscribe(OnTierChanged));
        _disposables.Add(_tierSubject);

        // This runs before the timer is created, so it always precedes the first integrity check.
        NativeSignatureCheck.RecordStartupState();

        // Periodic binary integrity re-check.
        _poisonTimer = new Timer(CheckBinaryIntegrity, null,
            PoisonInterval, PoisonInterval);
    }

    public LicenseTier CurrentTier => _tierSubject.Value;
    public IObservable<LicenseTier> TierChanged => _tierSubject;

    public ushort MaxUniverses { get; private set; }
    public uint MaxVstChannels { get; private set; }
    public bool CanUseMidi { get; private set; }
    public bool CanEditCustomFixtures { get; private set; }
    public bool CanSwitchVstBanksAndPrograms { get; private set; }
    public uint InputChannelsForSelection { get; private set; }
    public IReadOnlyList<string> AllowedManufacturers { get; private set; } = Array.Empty<string>();
    /// <summary>
    /// An empty list means no restriction, and any name, even null, passes. Otherwise null or empty
    /// names are rejected and matching ignores case, so "generic" matches "Generic".
    /// </summary>
    public bool CanPatchManufacturer(string? manufacturerName)
    {
        if (AllowedManufacturers.Count == 0) return true;
        if (string.IsNullOrEmpty(manufacturerName)) return false;
        for (int i = 0; i < AllowedManufacturers.Count; i++)
            if (string.Equals(AllowedManufacturers[i], manufacturerName, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }
    public bool ShowPelladexBanner { get; private set; }
    public TimeSpan LedMappingTimeout { get; private set; }

    /// <summary>
    /// The seed is reconstructed once and shared by all eight derivations. Non-positive results
    /// fall back to safe minimums: universes 1, VST channels 16, input channels 1. For example, u =
    /// 0 yields MaxUniverses 1, and v = -3 yields MaxVstChannels 16 and also triggers the poison
    /// report below.
    /// </summary>
    private void RecomputeFromTier(LicenseTier tier)
    {
        byte[] seed = _seedStore.Reconstruct(SeedType.Primary);
        int u = ComputeLimitFor(RestrictionId.MaxUniverses, seed, tier);
        int v = ComputeLimitFor(RestrictionId.MaxVstChannels, seed, tier);
        MaxUniverses = u > 0 ? (ushort)u : (ushort)1;
        MaxVstChannels = v > 0 ? (uint)v : 16u;
        CanUseMidi = ComputeLimitFor(RestrictionId.CanUseMidi, seed, tier) > 0;
        CanEditCustomFixtures = ComputeLimitFor(RestrictionId.CanEditCustomFixtures, seed, tier) > 0;
        CanSwitchVstBanksAndPrograms = ComputeLimitFor(RestrictionId.CanSwitchVstBanksAndPrograms, seed, tier) > 0;
        int ic = ComputeLimitFor(RestrictionId.InputChannelsForSelection, seed, tier);
        InputChannelsForSelection = ic > 0 ? (uint)ic : 1u;
        int am = ComputeLimitFor(RestrictionId.AllowedManufacturers, seed, tier);
        // A positive limit restricts patching to the compiled-in list; otherwise
        // every manufacturer is allowed.
        AllowedManufacturers = am > 0 ? new[] { "Generic", "DORMEREL" } : Array.Empty<string>();
        ShowPelladexBanner = ComputeLimitFor(RestrictionId.ShowPelladexBanner, seed, tier) > 0;
        // This is TimeSpan.MaxValue for every tier; it is not derived.
        LedMappingTimeout = TimeSpan.MaxValue;

        // Poison on forgery: a negative universe or VST limit means the
        // derivation failed.
        if (_poisonStore is not null &&
            (u < 0 || v < 0))
        {
            _poisonStore.Poison(PoisonSource.Forgery);
        }

        // Logging runs last because LogFeatures reads the freshly assigned properties.
        LogFeatures(tier);
    }

    // ── Decision logging (diagnostic) ──────
    // Stored state for change detection. All-default before the initial log.
    private LicenseTier? _lastLoggedTier;
    /// <summary>
    /// These snapshots hold the previous logged values and start at their defaults. They are only
    /// compared after the first call has filled them.
    /// </summary>
    private ushort _lastU;
    private uint _lastV;
    private bool _lastMidi, _lastCustomFx, _lastVstSwitch, _lastPelladex;
    private uint _lastInputCh;
    private int _lastMfrCount;

    private static string YN(bool b) => b ? "on" : "off";
    private static string MFR(int n) => n == 0 ? "ALL" : $"{n} whitelisted";

    private void LogFeatures(LicenseTier tier)
    {
        // _lastLoggedTier is null only before the first call, because the end of every call
        // assigns it.
        if (_lastLoggedTier is null)
        {
            // Initial — log all values unconditionally as baseline.
            ClaudeDebugLog.Write(
                $"  [LicenseGate] FEATURES (initial) tier={tier} | " +
                $"Universes={MaxUniverses} | VST={MaxVstChannels} | " +
                $"MIDI={YN(CanUseMidi)} | CustomFixtures={YN(CanEditCustomFixtures)} | " +
                $"VstBankSwitch={YN(CanSwitchVstBanksAndPrograms)} | " +
                $"InputCh={InputChannelsForSelection} | Mfr={MFR(AllowedManufacturers.Count)} | " +
                $"PelladexBanner={YN(ShowPelladexBanner)}");
        }
        else
        {
            // Each differing value adds an old→new entry; for example, a move from 1 to 4
            // universes adds "Universes 1→4".
            var changes = new System.Collections.Generic.List<string>();
            if (_lastLoggedTier   != tier)                        changes.Add($"tier {_lastLoggedTier}→{tier}");
            if (_lastU            != MaxUniverses)                changes.Add($"Universes {_lastU}→{MaxUniverses}");
            if (_lastV            != MaxVstChannels)              changes.Add($"VST {_lastV}→{MaxVstChannels}");
            if (_lastMidi         != CanUseMidi)                  changes.Add($"MIDI {YN(_lastMidi)}→{YN(CanUseMidi)}");
            if (_lastCustomFx     != CanEditCustomFixtures)        changes.Add($"CustomFixtures {YN(_lastCustomFx)}→{YN(CanEditCustomFixtures)}");
            if (_lastVstSwitch    != CanSwitchVstBanksAndPrograms) changes.Add($"VstBankSwitch {YN(_lastVstSwitch)}→{YN(CanSwitchVstBanksAndPrograms)}");
            if (_lastInputCh      != InputChannelsForSelection)    changes.Add($"InputCh {_lastInputCh}→{InputChannelsForSelection}");
            if (_lastMfrCount     != AllowedManufacturers.Count)   changes.Add($"Mfr {MFR(_lastMfrCount)}→{MFR(AllowedManufacturers.Count)}");
            if (_lastPelladex      != ShowPelladexBanner)            changes.Add($"PelladexBanner {YN(_lastPelladex)}→{YN(ShowPelladexBanner)}");

            if (changes.Count > 0)
                ClaudeDebugLog.Write("  [LicenseGate] FEATURES CHANGE " + string.Join(" | ", changes));
            else
                ClaudeDebugLog.Write($"  [LicenseGate] FEATURES unchanged tier={tier}");
        }

        // The snapshots are refreshed after logging, so the next call compares against what was
        // just logged.
        _lastLoggedTier  = tier;
        _lastU           = MaxUniverses;
        _lastV           = MaxVstChannels;
        _lastMidi        = CanUseMidi;
        _lastCustomFx    = CanEditCustomFixtures;
        _lastVstSwitch   = CanSwitchVstBanksAndPrograms;
        _lastInputCh     = InputChannelsForSelection;
        _lastMfrCount    = AllowedManufacturers.Count;
        _lastPelladex     = ShowPelladexBanner;
    }

    /// <summary>
    /// This timer callback runs on a thread-pool thread every PoisonInterval, the first time one
    /// interval after construction; the state argument is ignored.
    /// </summary>
    private void CheckBinaryIntegrity(object? _)
    {
        if (_poisonStore is not null &&
            !NativeSignatureCheck.VerifyBinaryIntegrity())
        {
            _poisonStore.Poison(PoisonSource.LicenseGateSignature);
        }
    }

    /// <summary>
    /// The timer is disposed first so no integrity check starts after teardown.
    /// </summary>
    public void Dispose()
    {
        _poisonTimer?.Dispose();
        _disposables.Dispose();
    }

    /// <summary>
    /// The tier is recomputed before OnNext so that subscribers reacting to TierChanged already
    /// read the new limits.
    /// </summary>
    private void OnTierChanged(LicenseTier tier)
    {
        RecomputeFromTier(tier);
        _tierSubject.OnNext(tier);
    }

    // Period of the background binary-integrity re-check.
    private static readonly TimeSpan PoisonInterval = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The blob selected for the seed, restriction and tier is combined with the build calibration
    /// to derive the value. Each call logs its result, so one recompute writes eight derivation
    /// lines before the feature summary.
    /// </summary>
    private static int ComputeLimitFor(RestrictionId limit, byte[] seed, LicenseTier tier)
    {
        byte[] blob = SecurityConstants.GetBlobForSeed(seed, limit, tier);
        int limitValue = DeriveLimit.Compute(seed, SecurityConstants.BuildCalibration, limit, blob);
        ClaudeDebugLog.Write($"  [LicenseGate] DeriveLimit({tier}, {limit}) = {limitValue}");
        return limitValue;
    }
}
