using RALBENOR.Audio;
using RALBENOR.Data;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Merge;
using RALBENOR.Merge.Contributors;
using RALBENOR.Utils;
using System.Collections.Concurrent;
using System.Numerics;

namespace RALBENOR.Services;

/// <summary>
/// Service that processes all scene parameter automations (LFO, Audio, DMX)
/// on every engine tick, computing automated parameter values per Canvas.
///
/// It operates on the parameters of each Canvas's selected content.
///
/// The computed values are stored in a concurrent dictionary and read back
/// to override effective parameter values.
/// </summary>
public sealed class SceneParameterAutomationService(IConfigurationStore configStore, Func<IAudioLevelSource?> audioSourceProvider) : IDisposable
{
    private readonly IConfigurationStore _configStore = configStore ?? throw new ArgumentNullException(nameof(configStore));
    private Func<IAudioLevelSource?> _audioSourceProvider = audioSourceProvider ?? throw new ArgumentNullException(nameof(audioSourceProvider));
    private Func<RALBENOR.Merge.Contributors.IDmxInputSource?>? _dmxInputSourceProvider;
    private long _lastTickTime;
    private IRunningTempo? _runningTempo;

    /// <summary>
    /// Per-(canvasId, paramName) computed values from the latest tick.
    /// Only populated for parameters that have an active automation mode.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid CanvasId, string ParamName), byte> _computedValues = new();

    /// <summary>LFO phase accumulator per automation slot.</summary>
    private readonly ConcurrentDictionary<(Guid CanvasId, string ParamName), double> _lfoAccumulators = new();

    /// <summary>Envelope follower state per automation slot (audio mode).</summary>
    private readonly ConcurrentDictionary<(Guid CanvasId, string ParamName), double> _audioEnvelopes = new();

    /// <summary>Keys for which we computed a value in the current tick, used to prune stale entries.</summary>
    private readonly HashSet<(Guid CanvasId, string ParamName)> _currentTickAutomatedParams = new();
    /// <summary>Empty fallback returned by <see cref="GetActiveAutomations"/> while nothing is automated.</summary>
    private static readonly KeyValuePair<(Guid CanvasId, string ParamName), byte>[] _emptyAutomations = [];

    public void SetAudioSourceProvider(Func<IAudioLevelSource?> provider)
    {
        _audioSourceProvider = provider;
    }

    public void SetRunningTempo(IRunningTempo runningTempo)
    {
        _runningTempo = runningTempo ?? throw new ArgumentNullException(nameof(runningTempo));
    }

    public void SetDmxInputSourceProvider(Func<RALBENOR.Merge.Contributors.IDmxInputSource?>? provider)
    {
        _dmxInputSourceProvider = provider;
    }

    /// <summary>
    /// Called on every engine tick to compute all scene parameter automations.
    /// Iterates over each Canvas's active content parameters and evaluates
    /// LFO, Audio, and DMX automation modes.
    /// </summary>
    public void Tick()
    {
        var snapshot = _configStore.ActiveSnapshot;
        if (snapshot is null) return;

        var now = Environment.TickCount64;
        // On the first tick there is no previous time, so 16 ms is assumed. Later ticks use the
        // real gap in milliseconds, converted to seconds below; for example, 33 ms gives dt_s
        // 0.033.
        var elapsedTicks = _lastTickTime > 0 ? now - _lastTickTime : 16.0;
        _lastTickTime = now;
        var dt_s = elapsedTicks / 1000.0;

        var audioSource = _audioSourceProvider();
        var activeCanvases = snapshot.ActiveCanvases;

        // Rebuilt each tick from scratch. After the loop it holds exactly the keys automated this
        // tick, which drives pruning.
        _currentTickAutomatedParams.Clear();

        foreach (var canvas in activeCanvases)
        {
            var canvasId = canvas.Id;
            var selectedContent = canvas.SelectedContentName;

            foreach (var contentState in canvas.ContentStates)
            {
                // Only the canvas's selected content is automated. The name match is ordinal and
                // case-sensitive.
                if (!string.Equals(contentState.Name, selectedContent, StringComparison.Ordinal))
                    continue;

                foreach (var paramState in contentState.Parameters)
                {
                    var paramKey = (canvasId, paramState.Name);
                    var hasLfo = paramState.OscillatorFunc != 0;
                    var hasAudio = paramState.AudioEnabled;
                    var hasDmx = paramState.DmxRemoteEnabled;

                    if (!hasLfo && !hasAudio && !hasDmx)
                        continue;

                    _currentTickAutomatedParams.Add(paramKey);

                    // Compute the automated value for this parameter.
                    byte computedValue;
                    // Priority is DMX, then Audio, then LFO. When a higher mode is enabled but its
                    // source is missing, a lower one may take over. The exception is DMX with a
                    // provider that returns null, which falls back to the static value rather than
                    // trying audio.
                    if (hasDmx && _dmxInputSourceProvider is not null)
                    {
                        var dmxSource = _dmxInputSourceProvider();
                        computedValue = dmxSource is not null
                            ? ComputeDmxValue(paramState, dmxSource)
                            : ConvertToByte(paramState.Value);
                    }
                    else if (hasAudio && audioSource is not null)
                    {
                        computedValue = ComputeAudioValue(paramKey, paramState, audioSource, dt_s);
                    }
                    else if (hasLfo)
                    {
                        computedValue = ComputeLfoValue(paramKey, paramState, dt_s);
                    }
                    else
                    {
                        computedValue = ConvertToByte(paramState.Value);
                    }

                    _computedValues[paramKey] = computedValue;
                }
            }
        }

        // Prune entries for parameters that are no longer automated.
        if (_computedValues.Count > 0 && _currentTickAutomatedParams.Count < _computedValues.Count)
        {
            foreach (var key in _computedValues.Keys)
            {
                if (!_currentTickAutomatedParams.Contains(key))
                {
                    _computedValues.TryRemove(key, out _);
                    _lfoAccumulators.TryRemove(key, out _);
                    _audioEnvelopes.TryRemove(key, out _);
                }
            }
        }
    }

    // ----------------------------------------------------------------------
    // Public API.
    // ----------------------------------------------------------------------

    /// <summary>
    /// Reads the computed automation value for a parameter.
    /// Returns null when no automation is active for the param.
    /// </summary>
    public byte? GetComputedValue(Guid canvasId, string paramName)
    {
        // Null means the parameter was not automated on the latest tick, not that its value is
        // zero.
        if (_computedValues.TryGetValue((canvasId, paramName), out var value))
            return value;
        return null;
    }

    /// <summary>
    /// Returns all actively automated parameters for UI display/debugging.
    /// Keys: (CanvasId, ParamName). Values: computed byte.
    /// </summary>
    public IReadOnlyCollection<KeyValuePair<(Guid CanvasId, string ParamName), byte>> GetActiveAutomations()
        => _computedValues.IsEmpty ? _emptyAutomations : _computedValues;

    // ----------------------------------------------------------------------
    // LFO.
    // ----------------------------------------------------------------------

    private byte ComputeLfoValue(
        (Guid CanvasId, string ParamName) key,
        LedMappingSceneParameterState paramState,
        double dt_s)
    {
        var oscillatorFunc = (OscillatorFunc)paramState.OscillatorFunc;
        // An out-of-range speed index is clamped to the table, and amount is clamped to 1..128.
        // Phase and shape are percentages turned into fractions; for example, phase 25 gives an
        // offset of 0.25 cycles.
        var speedIndex = Math.Clamp(paramState.OscillatorSpeed, 0, AppConstraints.OscillationSpeedCalculated.Count - 1);
        var frequencyHz = AppConstraints.OscillationSpeedCalculated[speedIndex];
        var amount = Math.Clamp(paramState.OscillatorAmount, 1, 128);
        var phaseOffset = paramState.OscillatorPhase / 100.0;
        var shape = paramState.OscillatorShape / 100.0;

        // Tempo-follow: derive LFO frequency from BPM when a running tempo is wired.
        // Falls back to the configured MasterSpeed when no running tempo is wired.
        var bpm = _runningTempo?.Bpm ?? _configStore.Current.MasterSpeed;
        // BPM divided by 60 gives beats per second. At 120 BPM, 1 s of elapsed time advances 2
        // beats before division by the table value.
        var speedMultiplier = bpm / 60.0;
        var effectivePhaseDelta = dt_s * speedMultiplier;

        // Accumulate phase.
        if (!_lfoAccumulators.TryGetValue(key, out var accumulatedPhase))
            accumulatedPhase = 0.0;

        // A zero table entry is treated as a divisor of 1 instead of dividing by zero. The modulo
        // keeps phase in [0,1), so long runs don't lose precision.
        accumulatedPhase += frequencyHz > 0 ? effectivePhaseDelta / frequencyHz : effectivePhaseDelta;
        accumulatedPhase %= 1.0;
        _lfoAccumulators[key] = accumulatedPhase;

        var oscillatedPhase = accumulatedPhase + phaseOffset;
        // A single wrap is enough while the offset is at most 1, i.e. OscillatorPhase ≤ 100.
        if (oscillatedPhase > 1.0) oscillatedPhase -= 1.0;

        var lfoSample = OscillatorWaveforms.Get(oscillatorFunc)(oscillatedPhase, shape);
        // The sample swings around the static value, scaled by amount. For example, base 128,
        // amount 64 and sample -1 give 64. The result is clamped to a byte.
        var value = ConvertToByte(paramState.Value) + amount * lfoSample;
        return (byte)Math.Clamp(Math.Round(value), 0, 255);
    }

    // ----------------------------------------------------------------------
    // Audio.
    // ----------------------------------------------------------------------

    private byte ComputeAudioValue(
        (Guid CanvasId, string ParamName) key,
        LedMappingSceneParameterState paramState,
        IAudioLevelSource audioSource,
        double dt_s)
    {
        var selectedBands = paramState.AudioBandIndex;
        var rawLevel = audioSource.GetTriggerLevel(selectedBands);
        // AudioLevel is a percentage gain. At 50, a raw level of 0.8 becomes 0.4.
        var scaledLevel = rawLevel * (paramState.AudioLevel / 100.0);

        var attackTime_s = paramState.AudioAttack / 1000.0;
        var releaseTime_s = paramState.AudioRelease / 1000.0;

        if (!_audioEnvelopes.TryGetValue(key, out var envelopeLevel))
            envelopeLevel = 0.0;

        if (scaledLevel > envelopeLevel)
        {
            // A one-pole follower. The coefficient is dt over the time constant, capped at 1, so
            // long ticks or zero times jump straight to the target. For example, 16 ms with a 100
            // ms attack covers 16% of the gap.
            var attackCoefficient = attackTime_s > 0 ? dt_s / attackTime_s : 1.0;
            envelopeLevel += (scaledLevel - envelopeLevel) * Math.Min(attackCoefficient, 1.0);
        }
        else
        {
            var releaseCoefficient = releaseTime_s > 0 ? dt_s / releaseTime_s : 1.0;
            envelopeLevel += (scaledLevel - envelopeLevel) * Math.Min(releaseCoefficient, 1.0);
        }

        _audioEnvelopes[key] = envelopeLevel;

        // The envelope is expected in 0..1. Anything above 1 saturates at 255.
        var result = Math.Round(envelopeLevel * 255.0);
        return (byte)Math.Clamp(result, 0, 255);
    }

    /// <summary>
    /// Bools map to full on or off. Floating and vector values are treated as 0..1 fractions, using
    /// X only for vectors. Integer types are clamped directly. Null and unknown types give 0.
    /// </summary>
    private static byte ConvertToByte(object? value) => value switch
    {
        byte b => b,
        true => byte.MaxValue,
        false => byte.MinValue,
        float f => (byte)Math.Clamp((int)Math.Round(f * 255d), 0, 255),
        double d => (byte)Math.Clamp((int)Math.Round(d * 255), 0, 255),
        int i => (byte)Math.Clamp(i, 0, 255),
        short s => (byte)Math.Clamp((int)s, 0, 255),
        long l => (byte)Math.Clamp(l, 0L, 255L),
        Vector2 v2 => (byte)Math.Clamp((int)Math.Round(v2.X * 255d), 0, 255),
        Vector3 v3 => (byte)Math.Clamp((int)Math.Round(v3.X * 255d), 0, 255),
        Vector4 v4 => (byte)Math.Clamp((int)Math.Round(v4.X * 255d), 0, 255),
        _ => 0,
    };

    // ----------------------------------------------------------------------
    // DMX Remote Control.
    // ----------------------------------------------------------------------
    //
    // The configured (universe, channel) reads the latest DMX byte straight
    // into the parameter.

    private byte ComputeDmxValue(LedMappingSceneParameterState paramState, IDmxInputSource source)
    {
        // The universe and channel casts to ushort wrap if the stored values lie outside 0..65535.
        return source.GetValue((ushort)paramState.DmxRemoteUniverse, (ushort)paramState.DmxRemoteChannel);
    }

    /// <summary>
    /// Only clears cached state. The next Tick after this rebuilds it, since nothing is marked
    /// disposed.
    /// </summary>
    public void Dispose()
    {
        _computedValues.Clear();
        _lfoAccumulators.Clear();
        _audioEnvelopes.Clear();
        _currentTickAutomatedParams.Clear();
    }
}
