/*
 * Builds a snapshot for each running oscillator in the active show state's oscillation manager,
 * paired with the inversion, zero-based DMX address and base value of each fader it drives.
 * GetOscillators rebuilds those snapshots only when the ShowState instance or the let-go version
 * changes. During a rebuild it reuses pooled arrays for the fader data, and on the way out it
 * hides oscillators listed in the live automation layer. AdvanceTransport, called with millisecond
 * timestamps, picks a tempo from an engaged audio clock, the DAW tempo or the master speed, adds
 * the elapsed beats to the position, and can realign or nudge that position toward the clock's
 * beat phase. Bpm and PpqPosition are read and written through Volatile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using RALBENOR.Data;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Merge.AudioClock;
using RALBENOR.Merge.Contributors;
using RALBENOR.Merge.Security;

namespace RALBENOR.Merge
{
    /// <summary>
    /// Adapter that bridges merge oscillator pipeline to oscillator/timeline systems.
    /// Converts `OscillatorState` and `FaderState` to `OscillatorSnapshot` and `FaderOscillatorData`.
    ///
    /// Will only apply oscillations when oscillator management is actually enabled.
    /// </summary>
    public sealed class OscillatorDataSourceAdapter : IOscillatorDataSource, ITransitionAware, IRunningTempo, IRunningTransport
    {
        private readonly IConfigurationStore _configurationStore;
        /// <summary>
        /// Rebuilt in place and returned directly, or through a lazy filter, by GetOscillators.
        /// </summary>
        private List<OscillatorSnapshot> _oscillators;
        /// <summary>
        /// Scratch list holding one oscillator's fader data before it is copied into a pooled
        /// array.
        /// </summary>
        private List<FaderOscillatorData> _snapshotBuffer;

        private ShowState? _cachedShowState;
        /// <summary>
        /// Maps fader id to fader state and is refilled on each rebuild; for duplicate ids the last
        /// fader wins.
        /// </summary>
        private Dictionary<Guid, FaderState> _lookup;

        /// <summary>
        /// Arrays stay here across rebuilds, and the index restarts at 0 each rebuild. Arrays
        /// handed out in earlier snapshots are therefore overwritten by later rebuilds.
        /// </summary>
        private readonly List<FaderOscillatorData[]> _arrayPool;
        private int _arrayPoolIndex;

        /// <summary>
        /// Zero means no timestamp has been seen yet; the first AdvanceTransport call only records
        /// the timestamp.
        /// </summary>
        private long _transportTimestamp;
        /// <summary>
        /// Transport position in beats, fractional part included.
        /// </summary>
        private double _ppqPosition;

        private readonly LetGoFaders? _letGo;
        private readonly IAudioClockSource? _audioClockSource;
        /// <summary>
        /// Let-go version seen at the last rebuild; a different version forces a rebuild even for
        /// the same ShowState.
        /// </summary>
        private long _lastLetGoVersion;

        /// <summary>
        /// NaN means the last advance had no engaged audio clock, so Bpm falls back to the DAW
        /// tempo or the master speed.
        /// </summary>
        private double _sampledBpm = double.NaN;
        private readonly DawTempo? _dawTempo;

        /// <summary>
        /// Each advance applies 8% of the phase error as a correction, capped at 0.02 beat in
        /// either direction.
        /// </summary>
        private const double FastCorrectKp = 0.08;
        private const double FastCorrectMax = 0.02;

        private readonly ISecurityContext? _security;

        public double Bpm
        {
            get
            {
                double bpm = Volatile.Read(ref _sampledBpm);
                if (double.IsNaN(bpm))
                {
                    // The fallback order matches AdvanceTransport: DAW tempo when present,
                    // otherwise the configured master speed.
                    return _dawTempo?.Bpm ?? _configurationStore.Current.MasterSpeed;
                }
                return bpm;
            }
        }

        public OscillatorDataSourceAdapter(
            IConfigurationStore configurationStore,
            ISecurityContext? securityContext = null)
            : this(configurationStore, securityContext, null, null, null) { }

        public OscillatorDataSourceAdapter(
            IConfigurationStore configurationStore,
            ISecurityContext? securityContext,
            IAudioClockSource? audioClockSource,
            LetGoFaders? letGo = null,
            DawTempo? dawTempo = null)
        {
            _configurationStore = configurationStore ?? throw new ArgumentNullException(nameof(configurationStore));
            _security = securityContext;
            _audioClockSource = audioClockSource;

            _letGo = letGo;
            _dawTempo = dawTempo;

            _oscillators = new List<OscillatorSnapshot>(16);
            _snapshotBuffer = new List<FaderOscillatorData>(64);

            _lookup = new Dictionary<Guid, FaderState>(512);
            _arrayPool = new List<FaderOscillatorData[]>(16);
            _arrayPoolIndex = 0;
            _cachedShowState = null;
        }

        public ISecurityContext? Security => _security;

        public double CurrentPpqPosition => PpqPosition;

        public double PpqPosition => Volatile.Read(ref _ppqPosition);

        public bool HasActiveOscillators
        {
            get
            {
                if (_configurationStore == null) return false;
                var cfg = _configurationStore.ActiveSnapshot;
                if (!cfg.IsOscillatorEnabled) return false;

                var active = cfg.ActiveOscillationManager;
                if (active == null) return false;
                var oscs = active.Oscillators;
                if (oscs.Count == 0) return false;

                foreach (var o in oscs)
                {
                    // Uses the same running-and-not-Off test as PopulateAndRebuild, so this is
                    // true exactly when a rebuild could produce a snapshot.
                    if (o.IsRunning && o.Func != OscillationFunc.Off)
                        return true;
                }

                return false;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        public IEnumerable<OscillatorSnapshot> GetOscillators()
        {
            if (_configurationStore == null)
                return Array.Empty<OscillatorSnapshot>();

            var showState = _configurationStore.ActiveSnapshot;
            if (!showState.IsOscillatorEnabled)
                return Array.Empty<OscillatorSnapshot>();

            // Without let-go the version stays 0, so only a ShowState change can trigger a
            // rebuild.
            long version = _letGo?.Version ?? 0L;

            if (!ReferenceEquals(showState, _cachedShowState) || version != _lastLetGoVersion)
            {
                PopulateAndRebuild(showState);
                _cachedShowState = showState;
                _lastLetGoVersion = version;
            }

            var layer = _configurationStore.ActiveSnapshot.LiveAutomation;
            // With no overriding entries the rebuilt list itself is returned, not a copy.
            if (layer.Oscillators.Count == 0)
                return _oscillators;

            // The filter is lazy: it checks the layer when enumerated and scans every layer entry
            // for each oscillator.
            return _oscillators.Where(o =>
            {
                return !layer.Oscillators.Any(e => e.OscId == o.Id);
            });
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void PopulateAndRebuild(ShowState snapshot)
        {
            _oscillators.Clear();
            // Resetting the pool index lets this rebuild take arrays from the first slot again.
            _arrayPoolIndex = 0;

            var oscManager = snapshot.ActiveOscillationManager;
            // With no manager the list stays empty, and the caller still records this state as
            // cached.
            if (oscManager == null) return;

            var oscillators = oscManager.Oscillators;
            var faderStates = snapshot.ActiveFaders;

            _lookup.Clear();
            foreach (var faderState in faderStates)
                _lookup[faderState.Id] = faderState;

            foreach (var oscState in oscillators)
            {
                // Stopped oscillators and those set to Off are left out entirely.
                if (!oscState.IsRunning || oscState.Func == OscillationFunc.Off)
                    continue;

                _snapshotBuffer.Clear();
                int missingFaders = 0;

                foreach (var faderId in oscState.FadersIds)
                {
                    // Fader ids that are not in the active fader list are skipped.
                    if (_lookup.TryGetValue(faderId, out var faderState))
                    {
                        // The base value comes from let-go when it is configured, otherwise from
                        // the fader's own value; the DMX address is made zero-based.
                        _snapshotBuffer.Add(new FaderOscillatorData
                        {
                            BaseValue = _letGo?.BaseOf(faderState) ?? faderState.Value,
                            Inverted = faderState.Inverted,
                            DmxAddress = faderState.DmxAddress - 1
                        });
                    }
                    else
                    {
                        missingFaders++;
                    }
                }

                // An oscillator with no resolvable faders gets no snapshot.
                if (_snapshotBuffer.Count == 0)
                    continue;

                // The rented array may be longer than needed, so the ArraySegment below exposes
                // only the first Count entries.
                var faderData = RentArray(_snapshotBuffer.Count);
                _snapshotBuffer.CopyTo(faderData);

                // Phase, shape and chase are 0–100 settings normalized to 0–1; chase is floored
                // first, so 37.8 becomes 0.37.
                _oscillators.Add(new OscillatorSnapshot
                {
                    Id = oscState.Id,
                    IsRunning = oscState.IsRunning,
                    Func = MapFunc(oscState.Func),
                    Speed = oscState.Speed,
                    PhaseNormalized = oscState.Phase / 100.0,
                    ShapeNormalized = oscState.Shape / 100.0,
                    ChaseNormalized = Math.Floor(oscState.Chase) / 100.0,
                    Amount = oscState.Amount,
                    Faders = new ArraySegment<FaderOscillatorData>(faderData, 0, _snapshotBuffer.Count)
                });
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private FaderOscillatorData[] RentArray(int minCapacity)
        {
            // The slot at the current index is reused when it is large enough. Otherwise it is
            // replaced by an array of the larger of the request and twice the old length: a
            // 16-slot array asked for 20 becomes 32.
            if (_arrayPoolIndex < _arrayPool.Count)
            {
                var arr = _arrayPool[_arrayPoolIndex];
                if (arr.Length >= minCapacity)
                {
                    _arrayPoolIndex++;
                    return arr;
                }

                var newArr = new FaderOscillatorData[Math.Max(minCapacity, arr.Length * 2)];
                _arrayPool[_arrayPoolIndex] = newArr;
                _arrayPoolIndex++;
                return newArr;
            }

            // A new slot holds at least 16 entries.
            var created = new FaderOscillatorData[Math.Max(minCapacity, 16)];
            _arrayPool.Add(created);
            _arrayPoolIndex++;
            return created;
        }

        /// <summary>
        /// Every source value without a match, Off included, maps to Off.
        /// </summary>
        internal static OscillatorFunc MapFunc(OscillationFunc func) => func switch
        {
            OscillationFunc.Sine => OscillatorFunc.Sine,
            OscillationFunc.Square => OscillatorFunc.Square,
            OscillationFunc.Triangle => OscillatorFunc.Triangle,
            OscillationFunc.RampUp => OscillatorFunc.RampUp,
            OscillationFunc.RampDn => OscillatorFunc.RampDn,
            _ => OscillatorFunc.Off
        };

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void AdvanceTransport(long timestamp)
        {
            if (_configurationStore == null) return;

            if (_transportTimestamp == 0)
            {
                _transportTimestamp = timestamp;
                return;
            }

            long deltaMs = timestamp - _transportTimestamp;
            _transportTimestamp = timestamp;

            // Equal or earlier timestamps add no movement, but the stored timestamp has already
            // moved to them.
            if (deltaMs <= 0) return;

            var cfg = _configurationStore.Current;

            double sampledBpm;
            AudioClockSample agSample = default;
            bool agUsable = false;
            // The audio clock is used only when it yields a sample and that sample reports being
            // engaged.
            if (_audioClockSource != null && _audioClockSource.TryGetSample(out agSample) && agSample.Engaged)
            {
                agUsable = true;
                sampledBpm = agSample.Bpm;
            }
            else
            {
                sampledBpm = _dawTempo?.Bpm ?? cfg.MasterSpeed;
            }

            // Converts beats per minute to beats per second: at 120 BPM, a 50 ms step adds 2 ×
            // 0.05 = 0.1 beat.
            double bpmScaled = sampledBpm / 60.0;

            double position = _ppqPosition;
            position += deltaMs * 0.001 * bpmScaled;

            if (agUsable)
            {
                if (agSample.RealignRequested)
                {
                    // A realign request snaps the position to the nearest whole beat and skips
                    // phase correction.
                    position = Math.Round(position);
                }
                else if (agSample.CorrectPhase)
                {
                    // The error is wrapped into ±0.5 so it is corrected the short way around the
                    // beat. For fraction 0.9 and clock phase 0.1, the difference −0.8 becomes
                    // +0.2, giving a correction of 0.016, which is below the cap.
                    double fractional = position - Math.Floor(position);

                    double phaseDiff = agSample.BeatPhase - fractional;

                    if (phaseDiff > 0.5) phaseDiff -= 1.0;
                    else if (phaseDiff < -0.5) phaseDiff += 1.0;

                    double correction = phaseDiff * FastCorrectKp;
                    if (correction > FastCorrectMax) correction = FastCorrectMax;
                    else if (correction < -FastCorrectMax) correction = -FastCorrectMax;

                    position += correction;
                }
            }

            // NaN is written when the clock was not used, so Bpm falls back instead of reporting a
            // stale clock tempo.
            Volatile.Write(ref _sampledBpm, agUsable ? agSample.Bpm : double.NaN);
            Volatile.Write(ref _ppqPosition, position);
        }

        /// <summary>
        /// Either transition edge forces a rebuild on the next GetOscillators call.
        /// </summary>
        public void OnTransitionBegin() => _cachedShowState = null;
        public void OnTransitionEnd() => _cachedShowState = null;
    }
}
