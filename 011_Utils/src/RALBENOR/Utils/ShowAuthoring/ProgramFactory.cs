/*
 * Derives a new ProgramState from the configuration store's active program and bank. Each fader of
 * the active program is copied with its identity kept and every other setting reset; its value is
 * the home position of the fixture channel it drives, looked up in the fixture store. Virtual
 * dimmers keep their ids at full level, and the name and order come from the active bank's program
 * count.
 */
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using System;
using System.Collections.Immutable;
using System.Linq;

namespace RALBENOR.Utils.ShowAuthoring
{
    /// <summary>Builds the starting state of a new program from the active one.</summary>
    public static class ProgramFactory
    {
        /// <summary>
        /// With no active program there are no faders and no virtual dimmers; with no active bank
        /// the count is 0. Example: a bank holding 3 programs and no name given yields 'New Program
        /// 4' with Order 3; a blank or whitespace name counts as none.
        /// </summary>
        public static ProgramState CreateInitialState(IConfigurationStore configStore, IFixtureStore fixtureStore, String? name = null)
        {
            ArgumentNullException.ThrowIfNull(configStore);
            ArgumentNullException.ThrowIfNull(fixtureStore);

            ProgramState? activeProgram = configStore.Current.ActiveProgram;
            BankState? activeBank = configStore.Current.ActiveBank;

            ImmutableListWithValueSemantics<FaderState> states =
                activeProgram?.States.Select(state => MapFaderState(state, fixtureStore)).ToImmutableList().WithValueSemantics()
                ?? new ImmutableListWithValueSemantics<FaderState>();

            // Every virtual dimmer starts at full.
            ImmutableDictionary<Guid, Byte> virtualDimmerValues =
                (activeProgram?.VirtualDimmerValues ?? ImmutableDictionary<Guid, Byte>.Empty).Keys
                .ToImmutableDictionary(id => id, _ => (Byte)255);

            String programName = !String.IsNullOrWhiteSpace(name)
                ? name
                : $"New Program {(activeBank?.Programs.Count ?? 0) + 1}";

            return new ProgramState
            {
                Name = programName,
                States = states,
                FadeIn = 0d,
                Order = activeBank?.Programs.Count ?? 0,
                VirtualDimmerValues = virtualDimmerValues,
            };
        }

        /// <summary>A copy of the fader's channel at its home position, with every other setting reset.</summary>
        private static FaderState MapFaderState(FaderState state, IFixtureStore fixtureStore)
        {
            // Only Id, DmxAddress, OwnerFixtureId and IsVirtual carry over; the range returns to
            // 0–255, inversion and the sound, MIDI and VST bindings are cleared, and ShadowValue
            // is dropped.
            return new FaderState
            {
                Id = state.Id,
                DmxAddress = state.DmxAddress,
                OwnerFixtureId = state.OwnerFixtureId,
                IsVirtual = state.IsVirtual,
                Value = GetHomeValue(state, fixtureStore),
                Inverted = false,
                Minimum = 0d,
                Maximum = 255d,
                LowerBound = 0,
                UpperBound = 255,
                SoundLevel = 0,
                SoundAttack = 0,
                SoundRelease = 0,
                SoundBandIndex = 0,
                MidiEventType = default,
                MidiEventChannel = 0,
                MidiEventId = 0,
                VstId = 0,
                ShadowValue = null,
            };
        }

        /// <summary>The home value of the fixture channel the fader drives, or 0 for a virtual fader or an unknown channel.</summary>
        private static Byte GetHomeValue(FaderState fader, IFixtureStore fixtureStore)
        {
            if (fader.IsVirtual)
            {
                return 0;
            }

            FixtureRecord? fixture = fixtureStore.GetFixture(fader.OwnerFixtureId);
            // The fader's Id is matched against the channel ids of its owner fixture; a missing
            // fixture or channel falls through to 0.
            ChannelRecord? channel = fixture?.Channels.FirstOrDefault(c => c.Id == fader.Id);
            return channel is not null ? HomePosition.ForChannel(channel) : (Byte)0;
        }
    }
}
