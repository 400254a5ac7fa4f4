namespace RALBENOR.Merge.Contributors;

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RALBENOR.Merge;
using RALBENOR.Merge.Service;

/// <summary>
/// Merge contributor for <see cref="SourceType.Audio"/> (priority 91).
/// Reads audio input levels and produces DMX contributions for active audio-bound faders.
///
/// Stateful — maintains a per-fader envelope follower (attack/release smoothing).
/// Envelope state keyed by fader ID, lives on the managed side. Stale entries
/// are cleaned up periodically to prevent state accumulation.
///
/// Hot path: <see cref="Contribute"/> is zero-allocation in steady state.
/// </summary>
public sealed class AudioContributor : IContributor
{
    private readonly IAudioDataSource _dataSource;
    private readonly int _instanceId;
    private Contribution[] _buffer;
    private const int MaxFaders = 64;

    /// <summary>Live effective priority.</summary>
    public int EffectivePriority => DefaultPriority;

    /// <summary>Live effective blend mode — UI-driven from LayersTab.</summary>
    public BlendMode EffectiveBlendMode => _effectiveBlendMode < 0 ? BlendMode.LTP : (BlendMode)_effectiveBlendMode;

    /// <summary>Set the effective blend mode (AI/UI/API-driven).</summary>
    public void SetEffectiveBlendMode(int blendMode) => _effectiveBlendMode = blendMode;

    private volatile int _effectiveBlendMode = -1; // -1 = use DefaultBlendMode

    // Per-fader envelope state (FaderId → state). Managed-side only — no native pressure.
    private readonly Dictionary<Guid, AudioEnvelopeState> _envelopes = new();

    /// <summary>
    /// Constructs an audio contributor bound to a specific data source.
    /// </summary>
    /// <param name="dataSource">The audio data source providing faders and level data.</param>
    /// <param name="instanceId">Source instance ID for multi-source layering.</param>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="dataSource"/> is null.</exception>
    public AudioContributor(IAudioDataSource dataSource, int instanceId = 0)
    {
        // A null source is rejected here so that IsActive and Contribute never need their own null
        // checks.
        _dataSource = dataSource ?? throw new ArgumentNullException(nameof(dataSource));
        _instanceId = instanceId;
        // The starting capacity of 25 grows by doubling, so frames with more faders reuse the
        // larger array afterwards.
        _buffer = new Contribution[25];
    }

    /// <summary>Spec-locked source kind: rides the Audio priority/blend wire on MergeEngine.</summary>
    public SourceType SourceType => SourceType.Audio;

    /// <summary>Instance ID for multi-source layering.</summary>
    public int SourceInstance => _instanceId;

    /// <summary>True when the data source reports an active audio fader patch.</summary>
    public bool IsActive => _dataSource.HasActiveAudioFaders ? _dataSource.IsAudioInputActive : false;

    /// <summary>Default priority (91).</summary>
    public int DefaultPriority => 91;

    /// <summary>
    /// Produces DMX contributions for all active audio-bound faders.
    ///
    /// Reads the audio level snapshot once per frame, then loops over faders
    /// bound to triggers. Each fader gets:
    /// <list type="number">
    /// <item>Level resolved by trigger index from the snapshot.</item>
    /// <item>Envelope smoothing applied using attack/release times.</item>
    /// <item>Scaled to the fader's target channel and level range.</item>
    /// </list>
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void Contribute(IMergeEngine engine, long timestamp)
    {
        // Only HasActiveAudioFaders is checked here, not IsAudioInputActive, so a contributor can
        // still produce output while IsActive is false.
        if (!_dataSource.HasActiveAudioFaders) return;

        AudioTriggerLevels levels = _dataSource.GetAudioLevels();
        int count = 0;

        // Faders are visited in enumeration order, and the contribution order in the batch follows
        // it.
        foreach (AudioFaderSnapshot fader in _dataSource.GetAudioFaders())
        {
            // Skip faders with SoundLevel=0 (disabled)
            if (fader.SoundLevel <= 0) continue;

            // Resolve raw audio level for this fader's trigger
            double rawLevel = levels.GetLevel(fader.TriggerIndex);

            // Apply envelope smoothing (attack/release)
            AudioEnvelopeState env = GetOrCreateEnvelope(fader.FaderId, timestamp);
            // The envelope is a struct copied out of the dictionary, so the update changes only
            // the local copy until it is written back.
            double smoothed = AudioEnvelope.Update(
                ref env,
                rawLevel,
                fader.SoundAttack,
                fader.SoundRelease,
                timestamp
            );
            // Without this write-back the smoothing would restart from the fresh state every
            // frame. This write also keeps LastTimestamp current, which stale cleanup relies on.
            _envelopes[fader.FaderId] = env; // Write back (struct)

            // Scale to DMX using existing conversion formula
            byte value = AudioEnvelope.ToDmx(
                smoothed,
                fader.SoundLevel,
                fader.Inverted,
                fader.Maximum
            );

            // DmxAddress is universe × 512 + channel, so 1030 splits into universe 2, channel 6. A
            // negative address gives a negative universe and channel, because C# division
            // truncates toward zero.
            int universe = fader.DmxAddress / ProgramFadeChannelPlan.ChannelsPerUniverse;
            int channel = fader.DmxAddress % ProgramFadeChannelPlan.ChannelsPerUniverse;

            // Growth happens before the write, so count never indexes past the end of the array.
            EnsureCapacity(count + 1);
            _buffer[count++] = new Contribution(
                universe, channel, value,
                EffectivePriority, EffectiveBlendMode,
                timestamp, SourceType.Audio, _instanceId
            );
        }

        // An empty frame makes no engine call at all, so the engine keeps whatever it held before.
        if (count > 0)
            engine.ContributeBatch(_buffer.AsSpan(0, count));

        // Cleanup stale envelope states (faders that stopped updating)
        if ((timestamp & 0x3F) == 0)
            CleanupStaleEnvelopes(timestamp);
    }

    /// <summary>Get an existing envelope state, or create a fresh one (zero-initialised).</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private AudioEnvelopeState GetOrCreateEnvelope(Guid faderId, long timestamp)
    {
        // A missing entry is only stored when Contribute writes it back, so a lookup alone never
        // adds state.
        if (_envelopes.TryGetValue(faderId, out AudioEnvelopeState state))
            return state;

        // A new state uses the current timestamp, so the first update has zero elapsed time. With
        // a nonzero attack it starts at 0 rather than jumping straight to the input level.
        return new AudioEnvelopeState
        {
            Value = 0.0,
            LastTimestamp = timestamp,
        };
    }

    /// <summary>Double contribution buffer capacity when a frame's faders exceed it.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void EnsureCapacity(int needed)
    {
        if (_buffer == null || _buffer.Length < needed)
        {
            // Grows to at least the needed size and at least double the current size. The 25
            // applies only when the buffer is null.
            int newSize = Math.Max(needed, (_buffer?.Length ?? 25) * 2);
            Array.Resize(ref _buffer, newSize);
        }
    }

    /// <summary>
    /// Remove envelope state for faders that haven't been updated within the timeout.
    /// Prevents stale state accumulation for deleted or stopped faders.
    /// </summary>
    private void CleanupStaleEnvelopes(long currentTimestamp)
    {
        // In 100 ns ticks this is 600,000,000, or 60 seconds.
        const long Timeout = 60L * 10_000_000;

        // The list is created only when something is stale, so a pass with nothing to remove
        // allocates nothing.
        List<Guid>? toRemove = null;
        foreach (var kvp in _envelopes)
        {
            if (currentTimestamp - kvp.Value.LastTimestamp > Timeout)
            {
                toRemove ??= new List<Guid>();
                toRemove.Add(kvp.Key);
            }
        }

        // Removal happens after the loop because a Dictionary cannot be changed while it is being
        // enumerated.
        if (toRemove != null)
            foreach (var id in toRemove)
                _envelopes.Remove(id);
    }
}

/// <summary>
/// Interface for audio data providing level snapshots and fader enumeration.
/// </summary>
public interface IAudioDataSource : ITransitionAware
{
    /// <summary>True if at least one fader is currently active and should produce contributions.</summary>
    bool HasActiveAudioFaders { get; }

    /// <summary>True if the audio input device is active.</summary>
    bool IsAudioInputActive { get; }

    /// <summary>Lock-free level snapshot for this frame.</summary>
    AudioTriggerLevels GetAudioLevels();

    /// <summary>All currently active audio-bound fader snapshots.</summary>
    IEnumerable<AudioFaderSnapshot> GetAudioFaders();

    /// <summary>Security context of this data source; none by default.</summary>
    RALBENOR.Merge.Security.ISecurityContext? Security => null;
}

/// <summary>
/// Lightweight readonly snapshot of per-trigger audio levels.
/// </summary>
public readonly struct AudioTriggerLevels
{
    private readonly double[] _levels;
    private readonly int[] _indices;

    /// <summary>Initializes a snapshot from paired index/level arrays.</summary>
    public AudioTriggerLevels(int[] indices, double[] levels)
    {
        _indices = indices;
        _levels = levels;
    }

    /// <summary>Level for the given audio trigger index. Returns 0.0 if not found.</summary>
    public double GetLevel(int triggerIndex)
    {
        // A default-constructed struct has null arrays, and every index then reads as silence.
        if (_indices == null || _levels == null) return 0.0;
        for (int i = 0; i < _indices.Length; i++)
            if (_indices[i] == triggerIndex) return _levels[i];
        return 0.0;
    }
}

/// <summary>
/// Lightweight per-fader audio-binding snapshot consumed by the merge layer.
/// </summary>
public readonly struct AudioFaderSnapshot
{
    /// <summary>Fader identifier.</summary>
    public Guid FaderId { get; init; }
    /// <summary>Trigger index this fader binds to.</summary>
    public int TriggerIndex { get; init; }
    /// <summary>Sound level in percent. 0 = disabled.</summary>
    public int SoundLevel { get; init; }
    /// <summary>Attack time.</summary>
    public int SoundAttack { get; init; }
    /// <summary>Release time.</summary>
    public int SoundRelease { get; init; }
    /// <summary>If true, output is inverted (blackout instead of full).</summary>
    public bool Inverted { get; init; }
    /// <summary>Maximum DMX level for this fader.</summary>
    public double Maximum { get; init; }
    /// <summary>Baked absolute DMX address from fader (universe × 512 + channel).</summary>
    public int DmxAddress { get; init; }
}
