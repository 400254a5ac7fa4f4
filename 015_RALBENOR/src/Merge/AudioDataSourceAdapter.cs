using RALBENOR.Audio;
using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Merge.Contributors;
using RALBENOR.Merge.Security;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

using Debug = System.Diagnostics.Debug;

namespace RALBENOR.Merge;

/// <summary>
/// Production adapter implementing <see cref="IAudioDataSource"/> for
/// <see cref="FixturesDataMerger"/>. Reads audio levels from
/// <see cref="IAudioLevelSource"/> and audio fader configuration from <see cref="ShowState"/>.
/// </summary>
public sealed class AudioDataSourceAdapter(
    Func<IAudioLevelSource> audioControlProvider,
    Func<AudioConfig> audioConfigProvider,
    IConfigurationStore configurationStore,
    ISecurityContext? securityContext = null) : IAudioDataSource, ITransitionAware
{
    /// <summary>
    /// Used by GetAudioLevels.
    /// </summary>
    private readonly Func<IAudioLevelSource> _audioControlProvider = audioControlProvider ?? throw new ArgumentNullException(nameof(audioControlProvider));

    /// <summary>
    /// Used by GetAudioLevels.
    /// </summary>
    private readonly Func<AudioConfig> _audioConfigProvider = audioConfigProvider ?? throw new ArgumentNullException(nameof(audioConfigProvider));

    /// <summary>
    /// Source of the active show state.
    /// </summary>
    private readonly IConfigurationStore _configurationStore = configurationStore ?? throw new ArgumentNullException(nameof(configurationStore));

    /// <summary>
    /// Cached snapshot used by GetAudioFaders when ShowState hasn't changed.
    /// </summary>
    private List<AudioFaderSnapshot> _cachedSnapshot = new(64);

    /// <summary>
    /// Used by GetAudioFaders.
    /// </summary>
    private ShowState? _cachedStateRef;

    /// <summary>
    /// Cached trigger-index buffer, grown on demand and sliced per call.
    /// </summary>
    private int[] _triggerIndexCache = new int[8];

    /// <summary>
    /// Grows together with the index cache. Both arrays are always the same length.
    /// </summary>
    private double[] _triggerLevelCache = new double[8];

    /// <summary>
    /// Used by Security.
    /// </summary>
    private readonly ISecurityContext? _securityContext = securityContext;

    public ISecurityContext? Security => _securityContext;
    /// <summary>
    /// In-loop short-circuit queried every tick. True when any active fader
    /// has a positive <see cref="FaderState.SoundLevel"/>.
    /// </summary>
    public bool HasActiveAudioFaders
    {
        get
        {
            // Never true after construction, because the constructor rejects a null store.
            if (_configurationStore is null) return false;
            var faders = _configurationStore.ActiveSnapshot.ActiveFaders;
            if (faders.Count == 0) return false;

            foreach (var fader in faders)
            {
                if (fader.SoundLevel > 0) return true;
            }
            return false;
        }
    }


    /// <summary>
    /// Returns <see langword="true"/> when audio is enabled in the active show and the
    /// audio level source is present and active.
    /// </summary>
    public bool IsAudioInputActive
    {
        get
        {
            try
            {
                // Fast path: audio processing is disabled at the show level —
                // skip touching AudioControl entirely.
                if (_configurationStore is not null && !_configurationStore.ActiveSnapshot.IsAudioEnabled)
                    return false;

                // The provider is called on every read, so the current source is always used. Any
                // exception counts as inactive.
                var src = _audioControlProvider();
                return src is not null && src.IsActive;
            }
            catch
            {
                return false;
            }
        }
    }


    /// <summary>
    /// Returns a snapshot of the current audio trigger levels. Returns the empty
    /// buffer when the source is null, and the default bands when no triggers are configured.
    /// </summary>
    public AudioTriggerLevels GetAudioLevels()
    {
        try
        {
            // Exceptions from the provider or the source give the default value and do not reach
            // the merge loop.
            var source = _audioControlProvider();
            if (source is null)
                return default;

            var config = _audioConfigProvider();
            // A null config or an empty trigger list falls back to the four fixed bands.
            if (config is null || config.Triggers.Count == 0)
                return GetDefaultTriggerLevels(source);

            var triggers = config.Triggers;
            int n = triggers.Count;
            // The caches only grow and never shrink. Going from 8 triggers to 12 allocates arrays
            // of length 12, and a later call with 3 triggers reuses them.
            if (_triggerIndexCache.Length < n)
            {
                _triggerIndexCache = new int[n];
                _triggerLevelCache = new double[n];
            }
            for (int i = 0; i < n; i++)
            {
                _triggerIndexCache[i] = triggers[i].Index;
                // Each level is clamped to the range 0 to 1, so 1.4 becomes 1 and -0.2 becomes 0.
                _triggerLevelCache[i] = Math.Clamp(source.GetTriggerLevel(triggers[i].Index), 0d, 1d);
            }
            // The range slices copy the arrays, so the returned levels are not changed by the next
            // call.
            return new AudioTriggerLevels(_triggerIndexCache[..n], _triggerLevelCache[..n]);
        }
        catch
        {
            return default;
        }
    }

    /// <summary>
    /// Get the default band trigger indices (0..3) and levels (Sub/Low/Mid/Hi) from
    /// the AudioControl source when no configured triggers are available.
    /// </summary>
    private static AudioTriggerLevels GetDefaultTriggerLevels(IAudioLevelSource source) => new(
        [0, 1, 2, 3],
        [
            Math.Clamp(source.AudioSub, 0d, 1d),
            Math.Clamp(source.AudioLow, 0d, 1d),
            Math.Clamp(source.AudioMid, 0d, 1d),
            Math.Clamp(source.AudioHi, 0d, 1d),
        ]);
    /// <summary>
    /// Yields the live audio fader snapshot — one <see cref="AudioFaderSnapshot"/>
    /// per active fader with a positive sound level.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public IEnumerable<AudioFaderSnapshot> GetAudioFaders()
    {
        if (_configurationStore is null)
            return Array.Empty<AudioFaderSnapshot>();

        // Refresh snapshot only when the active ShowState reference changes.
        var state = _configurationStore.ActiveSnapshot;
        // The snapshot is rebuilt only when the store hands back a different ShowState instance.
        // Changes made inside the same instance are not picked up.
        if (!ReferenceEquals(state, _cachedStateRef))
        {
            RebuildCachedSnapshot(state);
            _cachedStateRef = state;
        }

        // Live Automation overlay suppression for audio faders.
        var suppressed = OverlaySuppression.Filter(
            _cachedSnapshot,
            _configurationStore.ActiveSnapshot.LiveAutomation,
            LiveAutomationKind.Audio,
            f => f.FaderId);

        return suppressed;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void RebuildCachedSnapshot(ShowState state)
    {
        // The list is reused in place. Any sequence returned earlier that still reads this list
        // sees the new contents.
        _cachedSnapshot.Clear();

        foreach (var fader in state.ActiveFaders)
        {
            // Audio fader = SoundLevel > 0.
            if (fader.SoundLevel <= 0) continue;

            _cachedSnapshot.Add(new AudioFaderSnapshot
            {
                FaderId = fader.Id,
                TriggerIndex = fader.SoundBandIndex,
                SoundLevel = fader.SoundLevel,
                SoundAttack = fader.SoundAttack,
                SoundRelease = fader.SoundRelease,
                Inverted = fader.Inverted,
                Maximum = fader.Maximum,
                DmxAddress = fader.DmxAddress - 1
            });
        }
    }

    /// <summary>
    /// Invalidates the audio fader-snapshot cache so the next merge tick rebuilds it
    /// against the restored show state.
    /// </summary>
    public void OnTransitionBegin() => _cachedStateRef = null;

    /// <summary>
    /// Invalidates the audio fader-snapshot cache so the next merge tick rebuilds it
    /// against the restored show state.
    /// </summary>
    public void OnTransitionEnd() => _cachedStateRef = null;
}
