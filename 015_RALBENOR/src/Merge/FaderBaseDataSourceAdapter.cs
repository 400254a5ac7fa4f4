using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Merge.Contributors;
using RALBENOR.Merge.Security;

using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace RALBENOR.Merge;

/// <summary>
/// Production adapter that implements <see cref="IFaderBaseDataSource"/> for
/// <see cref="FixturesDataMerger"/> by delegating to
/// <see cref="IConfigurationStore.ActiveSnapshot"/>.
/// </summary>
/// <remarks>
/// Returns memory over a private preallocated array that is reused while the
/// active ShowState reference is unchanged.
/// </remarks>
public sealed class FaderBaseDataSourceAdapter : IFaderBaseDataSource, ITransitionAware
{
    /// <summary>
    /// Used by HasFaders and GetFaders.
    /// </summary>
    private readonly IConfigurationStore _configBase;

    /// <summary>
    /// Preallocated fader snapshot cache, initially of length <see cref="MAX_FADERS"/>.
    /// </summary>
    private FaderSnapshot[] _cachedFaders;

    /// <summary>
    /// The number of valid leading entries in the cache. Entries past this count are left over from
    /// earlier shows.
    /// </summary>
    private int _cachedCount;

    /// <summary>
    /// ShowState the cache was built from.
    /// </summary>
    private ShowState? _cachedStateRef;

    /// <summary>
    /// Initial capacity of the fader snapshot cache.
    /// </summary>
    private const int MAX_FADERS = 4096;

    /// <summary>
    /// Used by Security.
    /// </summary>
    private readonly ISecurityContext? _securityContext;

    public FaderBaseDataSourceAdapter(
        IConfigurationStore configurationStore,
        ISecurityContext? securityContext = null)
    {
        _configBase = configurationStore ?? throw new ArgumentNullException(nameof(configurationStore));
        _securityContext = securityContext;
        // Allocated up front, so shows with up to 4096 faders never allocate on the merge path.
        _cachedFaders = new FaderSnapshot[MAX_FADERS];
        _cachedCount = 0;
        _cachedStateRef = null;
    }

    public ISecurityContext? Security => _securityContext;
    /// <summary>
    /// True when the active show has any faders.
    /// </summary>
    public bool HasFaders
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get
        {
            // Never true after construction, because the constructor rejects a null store.
            if (_configBase is null)
                return false;
            return _configBase.ActiveSnapshot.ActiveFaders.Count > 0;
        }
    }

    /// <summary>
    /// Returns zero-copy memory over the current snapshot.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public ReadOnlyMemory<FaderSnapshot> GetFaders()
    {

        if (_configBase is null)
            return ReadOnlyMemory<FaderSnapshot>.Empty;

        var state = _configBase.ActiveSnapshot;

        // Fast path: same ShowState reference → cached snapshot valid.
        if (!ReferenceEquals(state, _cachedStateRef))
        {
            RebuildCachedFaders(state);
            _cachedStateRef = state;
        }

        // The memory points at the shared array. A rebuild on a later tick overwrites what earlier
        // callers still hold, so a result is only valid until the next call.
        return new ReadOnlyMemory<FaderSnapshot>(_cachedFaders, 0, _cachedCount);
    }

    /// <summary>
    /// Re-project the faders of <see cref="ShowState.ActiveFaders"/> into
    /// FaderSnapshot entries (value, DMX address and lock state).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void RebuildCachedFaders(ShowState state)
    {
        var faders = state.ActiveFaders;
        int n = faders.Count;
        // Must run before the loop writes, or a show with more faders than the capacity would
        // index past the end of the array.
        EnsureCacheCapacity(n);
        int outCount = 0;

        for (int i = 0; i < n; i++)
        {
            var fader = faders[i];
            _cachedFaders[outCount] = new FaderSnapshot
            {
                Value = (byte)Math.Clamp(Math.Round(fader.Value), byte.MinValue, byte.MaxValue),
                DmxAddress = fader.DmxAddress - 1, // Convert 1-based to 0-based array index
                IsLocked = fader.IsLocked
            };
            outCount++;
        }

        _cachedCount = outCount;
    }

    /// <summary>
    /// Grows the preallocated fader-snapshot cache to hold at least
    /// <paramref name="required"/> entries. Only called when the show's fader count
    /// exceeds the current capacity (a rare allocation event, not the hot path).
    /// </summary>
    /// <param name="required">The minimum fader-snapshot array length needed.</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void EnsureCacheCapacity(int required)
    {
        if (_cachedFaders.Length >= required) return;
        // Grow to at least double the current capacity.
        int grownTo = Math.Max(required, _cachedFaders.Length * 2);
        Array.Resize(ref _cachedFaders, grownTo);
    }

    /// <summary>
    /// Invalidates the cached snapshot so the next merge tick re-projects the
    /// fader values from the restored <see cref="ShowState"/>.
    /// </summary>
    public void OnTransitionBegin() => _cachedStateRef = null;

    /// <summary>
    /// Invalidates the cached snapshot so the next merge tick re-projects the
    /// fader values from the restored <see cref="ShowState"/>.
    /// </summary>
    public void OnTransitionEnd() => _cachedStateRef = null;
}
