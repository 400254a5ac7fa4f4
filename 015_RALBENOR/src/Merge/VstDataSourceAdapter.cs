using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Data;
using RALBENOR.Merge.Contributors;
using RALBENOR.Merge.Security;
using RALBENOR.Output.VstInput;

namespace RALBENOR.Merge;
/// <summary>
/// Adapter that allows RALBENOR to use IVstService as an IVstDataSource.
/// Wraps RALBENOR's VST service to provide the merge pipeline with VST fader data.
/// </summary>
/// <remarks>
/// Reactive and incremental.
/// The contributor is cached until the show state changes
/// and the underlying VST service input value is updated in place for each fader
/// when a new value arrives. This avoids rebuilding and
/// allocating a contributor list every frame.
/// </remarks>
public sealed class VstDataSourceAdapter : IVstDataSource, ITransitionAware, IDisposable
{
    private readonly Func<IVstInputService> _vstInputServiceProvider;
    private readonly IConfigurationStore _configurationStore;
    /// <summary>
    /// Replaced wholesale on a new show state and mutated by index otherwise; a consumer holding
    /// the returned sequence sees later value refreshes.
    /// </summary>
    private List<VstFaderSnapshot> _cachedContributor;
    /// <summary>
    /// Compared by reference, not value: any new snapshot object triggers a rebuild even if its
    /// contents are equal.
    /// </summary>
    private ShowState _cachedShowState;
    private readonly ISecurityContext _securityContext;

    /// <summary>
    /// Creates a new VST data source adapter.
    /// </summary>
    /// <param name="vstInputServiceProvider">Function that returns the VST service instance.</param>
    /// <param name="configurationStore">Configuration store for accessing fader configuration.</param>
    public VstDataSourceAdapter(Func<IVstInputService> vstInputServiceProvider, IConfigurationStore configurationStore, ISecurityContext securityContext = null)
    {
        _vstInputServiceProvider = vstInputServiceProvider ?? throw new ArgumentNullException(nameof(vstInputServiceProvider));
        _configurationStore = configurationStore ?? throw new ArgumentNullException(nameof(configurationStore));
        _securityContext = securityContext;
        _cachedContributor = new List<VstFaderSnapshot>(64);
    }

    /// <summary>
    /// Gets the security context for permission checking.
    /// </summary>
    public ISecurityContext Security => _securityContext;

    /// <summary>
    /// Gets whether any active fader has VstId > 0 configured.
    /// Checks the configuration store to determine if VST mode should be enabled.
    /// </summary>
    public bool HasActiveVstFaders
    {
        get
        {
            // Always false after construction, since the constructor rejects a null store.
            if (_configurationStore is null)
            {
                return false;
            }

            ImmutableListWithValueSemantics<FaderState> activeFaders = _configurationStore.ActiveSnapshot.ActiveFaders;
            if (activeFaders.Count == 0)
            {
                return false;
            }

            // Iterate through fader configurations to check if any have VST binding configured
            foreach (FaderState fader in activeFaders)
            {
                // Check if fader has VST binding configured (VstId > 0)
                if (fader.VstId > 0)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Gets whether VST data source is available and connected.
    /// </summary>
    public bool IsVstConnected
    {
        get
        {
            // A disabled snapshot wins over a live service; with the flag set, connection means
            // only that the provider returns non-null.
            if (_configurationStore is not null && !_configurationStore.ActiveSnapshot.IsVstEnabled)
            {
                return false;
            }

            return _vstInputServiceProvider() is not null;
        }
    }

    /// <summary>
    /// Gets the current VST fader snapshots by refreshing in place. The contributor
    /// instance is cached and stable while the underlying show state remains
    /// unchanged; only the values are updated each call.
    /// </summary>
    /// <returns>Collection of VST fader snapshots.</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public IEnumerable<VstFaderSnapshot> GetVstFaders()
    {
        if (_configurationStore is null)
        {
            return Array.Empty<VstFaderSnapshot>();
        }

        // The snapshot is read once here and again below; if the store swaps it in between,
        // filtering uses the newer live automation against contributors built from the older
        // state.
        ShowState showState = _configurationStore.ActiveSnapshot;
        // A new show state rebuilds, so fader additions, removals and binding changes are picked
        // up; otherwise only values are re-read.
        if (!ReferenceEquals(showState, _cachedShowState))
        {
            RebuildContributor(showState);
            // Stored after the rebuild so a throw inside it leaves the cache marked stale and the
            // next call retries.
            _cachedShowState = showState;
        }
        else
        {
            RefreshValuesInPlace();
        }

        return OverlaySuppression.Filter(_cachedContributor, _configurationStore.ActiveSnapshot.LiveAutomation, LiveAutomationKind.Vst, fader => fader.FaderId);
    }

    /// <summary>
    /// Rebuilds the cached contributor from scratch for a new show state. The
    /// snapshot collection is stable for a given show state: entries are added for
    /// every VST-bound fader regardless of whether the VST service can currently
    /// provide a value. Declared <c>Inverted</c> is included so the resolve stage
    /// applies it.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void RebuildContributor(ShowState showState)
    {
        // Clearing reuses the list's capacity, so steady-state rebuilds do not reallocate up to 64
        // faders.
        _cachedContributor.Clear();

        IVstInputService vstService = _vstInputServiceProvider();

        foreach (FaderState fader in showState.ActiveFaders)
        {
            if (fader.VstId == 0)
            {
                // VST binding is required - skip faders without VstId
                continue;
            }

            // Faders are listed even when the service is absent or has no value yet, keeping the
            // entry set fixed for the show state so a later refresh can fill values by index.
            bool hasValue = vstService is not null && vstService.HasValue(fader.VstId);
            byte value = hasValue ? vstService.GetValue(fader.VstId) : (byte)0;

            _cachedContributor.Add(new VstFaderSnapshot
            {
                FaderId = fader.Id,
                VstId = fader.VstId,
                VstValue = value,
                HasVstValue = hasValue,
                // Declared Inverted setting, applied by the resolve stage together
                // with the Minimum/Maximum level range.
                Inverted = fader.Inverted,
                Minimum = fader.Minimum,
                Maximum = fader.Maximum,
                LowerBound = fader.LowerBound,
                UpperBound = fader.UpperBound,
                // Convert from 1-based display to 0-based internal
                DmxAddress = fader.DmxAddress - 1
            });
        }
    }

    /// <summary>
    /// Refreshes the values of the cached contributor in place from the VST service
    /// without allocating. Contributors are structs, so a changed value is
    /// written back into the list by index as an updated copy.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void RefreshValuesInPlace()
    {
        IVstInputService vstService = _vstInputServiceProvider();
        // With no service, the last values and HasVstValue flags stay as they were rather than
        // being cleared.
        if (vstService is null)
        {
            return;
        }

        for (int i = 0; i < _cachedContributor.Count; i++)
        {
            VstFaderSnapshot fader = _cachedContributor[i];

            bool hasValue = vstService.HasValue(fader.VstId);
            byte value = hasValue ? vstService.GetValue(fader.VstId) : (byte)0;

            // Writes back only on change, skipping a struct copy for unchanged faders.
            if (fader.VstValue != value || fader.HasVstValue != hasValue)
            {
                VstFaderSnapshot updated = fader with { VstValue = value, HasVstValue = hasValue };
                _cachedContributor[i] = updated;
            }
        }
    }

    /// <summary>
    /// Releases the cached contributor and the cached show-state reference.
    /// </summary>
    public void Dispose()
    {
        // Any read after disposal throws, since the list is gone.
        _cachedContributor = null;
        _cachedShowState = null;
    }

    /// <inheritdoc/>
    public void OnTransitionBegin()
    {
        // Drop the cached show state so the next read rebuilds the contributor.
        _cachedShowState = null;
    }

    /// <inheritdoc/>
    public void OnTransitionEnd()
    {
        // Drop the cache once more at commit so the next read sees the
        // committed program.
        _cachedShowState = null;
    }
}
