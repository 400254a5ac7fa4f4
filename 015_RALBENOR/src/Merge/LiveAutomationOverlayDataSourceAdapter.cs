/*
 * Turns the active show's live-automation model into DMX overlay contributions on each call.
 * GetContributions reads the active snapshot's LiveAutomation and passes its MIDI, VST and audio
 * bindings to BuildContributions, together with closures over the injected service providers. It
 * then appends oscillator values evaluated at the transport's PPQ position. Fader data is looked
 * up by id in the active fader list on every lookup, and the base value comes from LetGoFaders
 * when one is supplied. Audio smoothing state is kept per fader id in a dictionary that outlives
 * each call.
 */
using System;
using System.Collections.Generic;
using RALBENOR.Audio;
using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Merge.Contributors;
using RALBENOR.Output.MidiInput;
using RALBENOR.Output.VstInput;

namespace RALBENOR.Merge;

/// <summary>
/// Carries typed domain context to LiveAutomationOverlayLayer so no tuple decoding happens in merge code.
/// </summary>
public readonly struct OverlayFaderInfo
{
    /// <summary>
    /// Zero-based: FaderInfo subtracts 1 from the fader's stored address, so a fader at address 1
    /// yields 0.
    /// </summary>
    public int DmxAddress { get; init; }
    public double LowerBound { get; init; }
    public double UpperBound { get; init; }
    public double Minimum { get; init; }
    public double Maximum { get; init; }
    public bool Inverted { get; init; }
    /// <summary>
    /// The programmer entry value when LetGoFaders holds one, otherwise the fader's own value;
    /// oscillators use it as their base.
    /// </summary>
    public double BaseValue { get; init; }
}

/// <summary>
/// Resolves the active show's enabled live-automation bindings (MIDI / VST / Audio) against
/// the CURRENT fader set on every frame and emits an overlay contribution per binding,
/// at that fader's DMX address.
///
/// This adapter reads the persisted model directly, so live automation does not
/// depend on any editor having been opened.
/// </summary>
public sealed class LiveAutomationOverlayDataSourceAdapter : ILiveAutomationOverlayDataSource, ITransitionAware
{
    /// <summary>
    /// Each provider is invoked on every read, so a service that is currently null reads as having
    /// no value.
    /// </summary>
    private readonly Func<RALBENOR.Output.MidiInput.IMidiInputService?> _midi;
    private readonly Func<RALBENOR.Output.VstInput.IVstInputService?> _vst;
    private readonly Func<RALBENOR.Audio.IAudioLevelSource?> _audio;
    private readonly IConfigurationStore _config;
    private readonly IRunningTransport _transport;
    private readonly LetGoFaders? _letGo;
    /// <summary>
    /// Keyed by fader id and kept across calls so attack and release smoothing carries over from
    /// frame to frame.
    /// </summary>
    private readonly Dictionary<Guid, AudioEnvelopeState> _audioEnvelopes = new();

    public LiveAutomationOverlayDataSourceAdapter(
        Func<RALBENOR.Output.MidiInput.IMidiInputService?> midi,
        Func<RALBENOR.Output.VstInput.IVstInputService?> vst,
        Func<RALBENOR.Audio.IAudioLevelSource?> audio,
        IConfigurationStore config,
        IRunningTransport transport,
        LetGoFaders? letGo = null)
    {
        _midi = midi ?? throw new ArgumentNullException(nameof(midi));
        _vst = vst ?? throw new ArgumentNullException(nameof(vst));
        _audio = audio ?? throw new ArgumentNullException(nameof(audio));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _letGo = letGo;
    }

    /// <summary>
    /// Checks only that the model is not empty; cleared or disabled entries still count.
    /// </summary>
    public bool HasLiveAutomations => !_config.ActiveSnapshot.LiveAutomation.IsEmpty;

    public IEnumerable<LiveAutomationContribution> GetContributions(long timestamp)
    {
        // Binds and oscillators come from this one LiveAutomation object, but every fader lookup
        // reads ActiveSnapshot again.
        var live = _config.ActiveSnapshot.LiveAutomation;
        var result = BuildContributions(
            live.Binds,
            faderLookup: FaderInfo,
            readMidi: ReadMidi,
            readVst: ReadVst,
            readAudioLevel: ReadAudioLevel,
            timestamp: timestamp,
            audioEnvelopes: _audioEnvelopes);

        // Oscillator contributions go into the same list after all binding contributions.
        AppendOscillatorContributions(result, live.Oscillators, _transport.PpqPosition, FaderInfo);
        return result;
    }

    /// <summary>
    /// Evaluates each running oscillator's waveform at the current transport phase and
    /// emits a value for each fader bound to it. Cleared, stopped or Off oscillators
    /// emit nothing.
    /// </summary>
    public static void AppendOscillatorContributions(
        List<LiveAutomationContribution> result,
        IReadOnlyList<LiveOscillatorEntry> oscillators,
        double ppq,
        Func<Guid, OverlayFaderInfo?> faderLookup)
    {
        if (oscillators.Count == 0) return;

        foreach (var entry in oscillators)
        {
            if (entry.IsCleared) continue;
            var osc = entry.State;
            if (osc == null || !osc.IsRunning || osc.Func == OscillationFunc.Off) continue;

            // Phase, shape and chase are stored as percentages and divided by 100 here.
            var func = OscillatorDataSourceAdapter.MapFunc(osc.Func);
            double baseP = RALBENOR.Merge.Contributors.OscillatorMath.ComputePhase(ppq, osc.Speed, osc.Phase / 100.0);
            double shape = osc.Shape / 100.0;
            // Chase is floored before scaling, so a Chase of 12.7 gives a step of 0.12.
            double chaseStep = System.Math.Floor(osc.Chase) / 100.0;

            foreach (var faderId in osc.FadersIds)
            {
                var fi = faderLookup(faderId);
                // A missing fader skips the AdvanceChase call too, so it does not use up a chase
                // step.
                if (fi is not { } faderInfo) continue;          // fader no longer in the show — skip
                var dmx = RALBENOR.Merge.Contributors.OscillatorMath.FaderDmxValue(baseP, shape, osc.Amount, faderInfo.BaseValue, faderInfo.Inverted, func);
                if (dmx is { } value)
                    result.Add(new LiveAutomationContribution { DmxAddress = faderInfo.DmxAddress, Value = value, Source = SourceType.Oscillator });
                // Each later fader bound to this oscillator starts one chase step further along,
                // so the third fader is offset by two steps.
                baseP = RALBENOR.Merge.Contributors.OscillatorMath.AdvanceChase(baseP, chaseStep);
            }
        }
    }

    private (bool HasValue, byte Value) ReadMidi(byte channel, byte id)
    {
        var midi = _midi();
        // Both calls query a ControlChange on the given channel and controller id.
        return midi == null ? (false, (byte)0) : (midi.HasValue(channel, MidiEventType.ControlChange, id), midi.GetValue(channel, MidiEventType.ControlChange, id));
    }

    private (bool HasValue, byte Value) ReadVst(ushort vstId)
    {
        var vst = _vst();
        return vst == null ? (false, (byte)0) : (vst.HasValue(vstId), vst.GetValue(vstId));
    }

    private double ReadAudioLevel(int index)
    {
        var audio = _audio();
        // Clamped to 0..1 because the envelope and ToDmx receive this level directly.
        return audio == null ? 0d : Math.Clamp(audio.GetTriggerLevel(index), 0d, 1d);
    }

    private OverlayFaderInfo? FaderInfo(Guid faderId)
    {
        // A linear scan that runs on every lookup; the first fader with a matching id wins.
        foreach (var fader in _config.ActiveSnapshot.ActiveFaders)
        {
            if (fader.Id != faderId) continue;
            return new OverlayFaderInfo
            {
                DmxAddress = fader.DmxAddress - 1,
                LowerBound = fader.LowerBound,
                UpperBound = fader.UpperBound,
                Minimum = fader.Minimum,
                Maximum = fader.Maximum,
                Inverted = fader.Inverted,
                BaseValue = _letGo?.BaseOf(fader) ?? fader.Value,
            };
        }
        return null;
    }

    /// <summary>
    /// Pure resolver, exposed for tests; <see cref="GetContributions"/> binds it
    /// to the live hardware and the active layer.
    /// </summary>
    public static List<LiveAutomationContribution> BuildContributions(
        IReadOnlyList<LiveBindSnapshot> entries,
        Func<Guid, OverlayFaderInfo?> faderLookup,
        Func<byte, byte, (bool HasValue, byte Value)> readMidi,
        Func<ushort, (bool HasValue, byte Value)> readVst,
        Func<int, double> readAudioLevel,
        long timestamp,
        Dictionary<Guid, AudioEnvelopeState> audioEnvelopes)
    {
        var result = new List<LiveAutomationContribution>();

        foreach (var entry in entries)
        {
            // Cleared entries emit nothing. Every break below also ends the entry without a
            // contribution or any fallback value.
            if (entry.Entry.IsCleared) continue;
            switch (entry.Entry.Kind)
            {
                case LiveAutomationKind.Midi:
                    {
                        var midi = entry.Entry.Midi;
                        if (midi == null) break;
                        if (faderLookup(entry.FaderId) is not { } faderInfo) break;

                        var (midiHas, midiValue) = readMidi(midi.Channel, midi.Id);
                        if (!midiHas) break;

                        // MIDI values are scaled before mapping, whereas VST values at the
                        // Calculate call below are passed unscaled.
                        var scaled = RALBENOR.Merge.Contributors.MidiValueMath.Scale(midiValue);
                        var mapped = RALBENOR.Merge.Contributors.MidiValueMath.Calculate(scaled, faderInfo.LowerBound, faderInfo.UpperBound, faderInfo.Minimum, faderInfo.Maximum, faderInfo.Inverted);
                        result.Add(new LiveAutomationContribution { DmxAddress = faderInfo.DmxAddress, Value = mapped, Source = SourceType.Midi });
                        break;
                    }
                case LiveAutomationKind.Vst:
                    {
                        // A VstId of 0 is treated as unbound.
                        if (entry.Entry.VstId == 0) break;
                        if (faderLookup(entry.FaderId) is not { } faderInfo) break;

                        var (vstHas, vstValue) = readVst(entry.Entry.VstId);
                        if (!vstHas) break;

                        var mapped = RALBENOR.Merge.Contributors.MidiValueMath.Calculate(vstValue, faderInfo.LowerBound, faderInfo.UpperBound, faderInfo.Minimum, faderInfo.Maximum, faderInfo.Inverted);
                        result.Add(new LiveAutomationContribution { DmxAddress = faderInfo.DmxAddress, Value = mapped, Source = SourceType.Vst });
                        break;
                    }
                case LiveAutomationKind.Audio:
                    {
                        // A SoundLevel of zero or less skips the binding entirely, so its envelope
                        // is neither created nor updated.
                        if (entry.Entry.Audio is not { SoundLevel: > 0 } audio) break;
                        if (faderLookup(entry.FaderId) is not { } faderInfo) break;

                        var level = readAudioLevel(audio.SoundBandIndex);
                        // On the first frame for a fader the envelope starts at 0 with the current
                        // timestamp, so smoothing rises from zero.
                        var envelope = audioEnvelopes.TryGetValue(entry.FaderId, out var state)
                            ? state
                            : new AudioEnvelopeState { Value = 0d, LastTimestamp = timestamp };
                        var smoothed = RALBENOR.Merge.Contributors.AudioEnvelope.Update(ref envelope, level, audio.SoundAttack, audio.SoundRelease, timestamp);
                        // The updated envelope is stored back under the fader id so the next frame
                        // continues from it.
                        audioEnvelopes[entry.FaderId] = envelope;
                        var dmx = RALBENOR.Merge.Contributors.AudioEnvelope.ToDmx(smoothed, audio.SoundLevel, faderInfo.Inverted, faderInfo.Maximum);
                        result.Add(new LiveAutomationContribution { DmxAddress = faderInfo.DmxAddress, Value = dmx, Source = SourceType.Audio });
                        break;
                    }
            }
        }

        return result;
    }

    /// <summary>
    /// Live automation keeps no transition state, so both callbacks are empty.
    /// </summary>
    public void OnTransitionBegin()
    {
    }

    public void OnTransitionEnd()
    {
    }
}
