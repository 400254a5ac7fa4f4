using RALBENOR.Data;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Mutations;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RALBENOR.Merge;

/// <summary>
/// The "let go" decision for faders: once the user releases a grabbed
/// programmer fader, who owns it?
///   - a running oscillator bound to it (FadersIds) → it yields (YieldsToOscillator returns true)
///   - otherwise                                     → it keeps the value
///
/// So "drag a fader, then immediately start an LFO on it" lets you hear
/// the result; while "drag a fader and release it with nothing driving" keeps
/// the programmer value. If oscillators are disabled, no oscillator yields.
/// </summary>
public sealed class LetGoFaders
{
    private readonly IProgrammerState _programmer;
    private readonly IConfigurationStore _config;
    /// <summary>
    /// One shared set is reused between calls, so the instance is not meant for concurrent use.
    /// </summary>
    private readonly HashSet<Guid> _oscillatorFadersScratch = new();
    private ShowState? _oscillatorFadersSource;

    public LetGoFaders(IProgrammerState programmer, IConfigurationStore config)
    {
        _programmer = programmer ?? throw new ArgumentNullException(nameof(programmer));
        _config = config ?? throw new ArgumentNullException(nameof(config));
    }

    public long Version => _programmer.Version;

    public double BaseOf(FaderState fader)
    {
        // A programmer entry for the fader takes priority over the fader's stored value.
        return _programmer.TryGetEntry(new ChannelTarget(fader.Id), out var entry)
            ? entry.Value
            : fader.Value;
    }

    /// <summary>
    /// A fader still being held by the user never yields, even if an oscillator is bound to it.
    /// </summary>
    public bool YieldsToOscillator(in ProgrammerFaderSnapshot entry)
        => !entry.IsActivelyGrabbed
            && OscillatorFadersFromConfig().Contains(entry.Target.ChannelId);

    private HashSet<Guid> OscillatorFadersFromConfig()
    {
        var ctx = _config.ActiveSnapshot;
        // The set is rebuilt only when the active snapshot object changes, which relies on each
        // configuration change producing a new snapshot instance.
        if (ReferenceEquals(ctx, _oscillatorFadersSource))
            return _oscillatorFadersScratch;

        _oscillatorFadersScratch.Clear();

        // When oscillators are disabled the set stays empty, so no fader yields.
        if (ctx.IsOscillatorEnabled)
        {
            var oscillators = ctx.ActiveOscillationManager?.Oscillators
                              ?? new ImmutableListWithValueSemantics<OscillatorState>();
            foreach (var o in ctx.LiveAutomation.ProjectOscillators(oscillators))
            {
                if (!o.IsRunning || o.Func == OscillationFunc.Off) continue;
                foreach (var id in o.FadersIds) _oscillatorFadersScratch.Add(id);
            }
        }

        // The source is recorded after filling, so a rebuild that throws midway is retried on the
        // next call.
        _oscillatorFadersSource = ctx;
        return _oscillatorFadersScratch;
    }
}
