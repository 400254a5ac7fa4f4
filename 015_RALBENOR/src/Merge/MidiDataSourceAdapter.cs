/*
 * Turns the active show configuration's fader list into MIDI fader snapshots that carry the
 * current scaled controller value, for the contributor pipeline. GetMidiFaders rebuilds the whole
 * list only when the configuration store returns a different ShowState instance. Otherwise it
 * re-reads values for the faders already listed, decoding channel, event type and control id from
 * the packed key written during the rebuild. The list is reused across calls and is passed through
 * OverlaySuppression on the way out. The transition callbacks clear the cached state, so the next
 * call rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RALBENOR.Data;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Merge.Contributors;
using RALBENOR.Merge.Security;
using RALBENOR.Output.MidiInput;

namespace RALBENOR.Merge
{
    /// <summary>
    /// Adapter that bridges MIDI input service to the contributor pipeline.
    /// Provides mapped MIDI faders from MidiInputService.
    /// </summary>
    public sealed class MidiDataSourceAdapter : IMidiDataSource, ITransitionAware, IDisposable
    {
        /// <summary>
        /// Called on every access rather than once, so the service can appear or disappear between
        /// calls; a null result is treated as having no MIDI input.
        /// </summary>
        private readonly Func<IMidiInputService?> _midiInputServiceProvider;
        private readonly IConfigurationStore _configurationStore;
        /// <summary>
        /// Reused across calls and replaced entry by entry by later calls, so a caller should
        /// finish enumerating one result before calling GetMidiFaders again.
        /// </summary>
        private List<MidiFaderSnapshot> _reusedList;
        /// <summary>
        /// The ShowState the list was last built from, compared by reference only, so an edited
        /// state inside the same instance is not detected.
        /// </summary>
        private ShowState? _cachedShowState;

        public MidiDataSourceAdapter(
            Func<IMidiInputService?> midiInputServiceProvider,
            IConfigurationStore configurationStore,
            ISecurityContext? securityContext = null)
        {
            _midiInputServiceProvider = midiInputServiceProvider
                ?? throw new ArgumentNullException(nameof(midiInputServiceProvider));
            _configurationStore = configurationStore
                ?? throw new ArgumentNullException(nameof(configurationStore));
            Security = securityContext;

            _reusedList = new List<MidiFaderSnapshot>(64);
        }

        public ISecurityContext? Security { get; }

        public bool HasActiveMidiFaders
        {
            get
            {
                if (_configurationStore == null) return false;
                var faders = _configurationStore.ActiveSnapshot.ActiveFaders;
                if (faders.Count == 0) return false;

                foreach (var f in faders)
                {
                    // A fader counts as MIDI-mapped when its event type is not the enum's default
                    // value; PopulateAndRebuild uses the same test to skip faders.
                    if (f.MidiEventType != default)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public bool IsMidiInputActive
        {
            get
            {
                if (_configurationStore != null)
                {
                    // A disabled MIDI setting reports inactive even when a service is available.
                    if (!_configurationStore.ActiveSnapshot.IsMidiEnabled)
                        return false;
                }

                var service = _midiInputServiceProvider();
                return service != null;
            }
        }

        /// <summary>
        /// Gets all active MIDI faders with values sampled from the current MIDI snapshot.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        public IEnumerable<MidiFaderSnapshot> GetMidiFaders()
        {
            if (_configurationStore == null)
                return Array.Empty<MidiFaderSnapshot>();

            var showState = _configurationStore.ActiveSnapshot;

            // A new ShowState instance may have a different fader set, so the list is rebuilt; for
            // the same instance only the values can have changed.
            if (!ReferenceEquals(showState, _cachedShowState))
            {
                PopulateAndRebuild(showState);
                _cachedShowState = showState;
            }
            else
            {
                UpdateValuesOnly();
            }

            // Only faders with a live-automation bind whose kind is the enum's default value are
            // hidden from the result.
            return OverlaySuppression.Filter(_reusedList, _configurationStore.ActiveSnapshot.LiveAutomation, default, static x => x.FaderId);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void PopulateAndRebuild(ShowState snapshot)
        {
            _reusedList.Clear();
            var midiService = _midiInputServiceProvider();

            foreach (var faderState in snapshot.ActiveFaders)
            {
                if (faderState.MidiEventType == default)
                    continue;

                byte channel = faderState.MidiEventChannel;
                byte controlId = faderState.MidiEventId;

                // With no service, the fader is still added with value 0 and no value flag, so the
                // list keeps its shape and UpdateValuesOnly can fill it in once a service appears.
                bool hasVal = midiService?.HasValue(channel, faderState.MidiEventType, controlId) ?? false;
                // The null-forgiving operator holds because hasVal can only be true when the
                // service is non-null.
                byte rawVal = hasVal ? midiService!.GetValue(channel, faderState.MidiEventType, controlId) : (byte)0;

                // DmxAddress is stored zero-based, so configured address 1 becomes index 0.
                _reusedList.Add(new MidiFaderSnapshot
                {
                    FaderId = faderState.Id,
                    MidiKey = EncodeKey(channel, faderState.MidiEventType, controlId),
                    MidiValue = ScaleMidi(rawVal),
                    HasMidiValue = hasVal,
                    Inverted = faderState.Inverted,
                    Minimum = faderState.Minimum,
                    Maximum = faderState.Maximum,
                    LowerBound = faderState.LowerBound,
                    UpperBound = faderState.UpperBound,
                    DmxAddress = faderState.DmxAddress - 1
                });
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void UpdateValuesOnly()
        {
            var midiService = _midiInputServiceProvider();
            // With no service, earlier values are left as they were rather than reset to 0, unlike
            // a rebuild.
            if (midiService == null)
                return;

            int count = _reusedList.Count;
            for (int i = 0; i < count; i++)
            {
                var old = _reusedList[i];

                // These lines reverse EncodeKey: channel 2, type 3 and control 7 pack to 0x020307,
                // and shifting and masking give back 2, 3 and 7.
                byte channel = (byte)(old.MidiKey >> 16);
                var type = (MidiEventType)((old.MidiKey >> 8) & 0xFF);
                byte controlId = (byte)(old.MidiKey & 0xFF);

                bool hasVal = midiService.HasValue(channel, type, controlId);
                // Scaling happens here, before the comparison, because MidiValue holds the already
                // scaled value.
                byte rawVal = hasVal ? ScaleMidi(midiService.GetValue(channel, type, controlId)) : (byte)0;

                // An entry is only replaced when its value or flag changed; `with` creates a
                // modified copy that is written back to the same index.
                if (old.MidiValue != rawVal || old.HasMidiValue != hasVal)
                {
                    var newVal = old with { MidiValue = rawVal, HasMidiValue = hasVal };
                    _reusedList[i] = newVal;
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int EncodeKey(byte channel, MidiEventType eventType, byte controlId)
            => (channel << 16) | ((int)eventType << 8) | controlId;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static byte ScaleMidi(byte v) => MidiValueMath.Scale(v);

        public void Dispose()
        {
            // After Dispose the list reference is gone, so GetMidiFaders must not be called again.
            _reusedList = null!;
            _cachedShowState = null!;
        }

        /// <summary>
        /// Clearing the cache forces a full rebuild on the next GetMidiFaders, even if the store
        /// still returns the same ShowState instance.
        /// </summary>
        public void OnTransitionBegin() => _cachedShowState = null;
        public void OnTransitionEnd() => _cachedShowState = null;
    }
}
