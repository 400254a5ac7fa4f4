/*
 * Converts MIDI-triggered automation routes to and from flat string descriptions, persisted state
 * and JSON text. A route's MIDI event and action are flattened into a description. NoteControl
 * holds "Type_Id", Channel holds a human-readable channel number, and ActionPath holds "Fader_<dmx
 * address>" when the action is a fader with an address. GetAutomationEvent parses those strings
 * back into a MidiEvent. The Find methods resolve ActionPath against the collections they are
 * given, and Serialize and Deserialize turn lists of descriptions into JSON and back, with empty
 * input treated as an empty list.
 */
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Models.State;
using RALBENOR.Utils.Automation.Events;
using RALBENOR.ViewModels.Show;

using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Linq;

namespace RALBENOR.Utils.Automation
{
    public sealed class MidiRouteConverter : IAutomationRouteConverter
    {
        /// <summary>
        /// NoteControl must split on '_' into exactly the event type name and the id.
        /// </summary>
        private const int NoteControlPartCount = 2;

        /// <summary>
        /// Only Serialize uses these settings, so JSON type names are written where a runtime type
        /// differs from the declared one; Deserialize reads straight into the concrete description
        /// type.
        /// </summary>
        private readonly JsonSerializerSettings settings = new() { TypeNameHandling = TypeNameHandling.Auto };
        /// <summary>
        /// Only the event is checked for null here; a null action still yields a description with
        /// empty name and path.
        /// </summary>
        public IAutomationRouteFullDescription GetFullDescription(IAutomationEvent automationEvent, IAutomationAction automationAction)
        {
            Guard.IsNotNull(automationEvent);

            var routeDescription = GetRouteDescription(automationEvent, automationAction);

            return new AutomationRouteFullDescription(automationEvent, automationAction, routeDescription);
        }

        private static IAutomationRouteDescription GetRouteDescription(IAutomationEvent automationEvent, IAutomationAction automationAction)
        {
            Guard.IsOfType<MidiEvent>(automationEvent);

            var midiEvent = automationEvent as MidiEvent;
            Guard.IsNotNull(midiEvent!);
            // Name priority is the fader's MappingName, then the action's Name, then an empty
            // string, so ActionName is never null.
            var actionName = automationAction is MidiToFaderAction midiToFaderAction ? midiToFaderAction.FaderViewModel?.MappingName : null;
            actionName ??= automationAction?.Name;
            actionName ??= string.Empty;

            // For an event with Id 60 this is the type name followed by "_60", the form
            // GetAutomationEvent splits apart again.
            var noteControl = $"{midiEvent.MidiEventRalbenor.Type}_{midiEvent.MidiEventRalbenor.Id}";
            var dmxAddress = automationAction is MidiToFaderAction midiToFader ? midiToFader.FaderViewModel?.DmxAddress : null;
            // A fader at DmxAddress 12 gives "Fader_12"; without an address the action name is
            // used, which FindFader can only resolve if its second '_' segment is a number.
            var actionPath = dmxAddress.HasValue ? $"Fader_{dmxAddress.Value}" : automationAction?.Name;
            actionPath ??= string.Empty;

            // The stored channel is the human-readable index; GetAutomationEvent converts it back
            // to an offset.
            var channelOffset = MidiUtils.ConvertOffsetToHumanReadableIndex(midiEvent.MidiEventRalbenor.Channel);

            // ActionType is set to Fader and Min/Max are left empty whatever the action is.
            var desc = new AutomationRouteDescription
            {
                ActionName = actionName,
                ActionPath = actionPath,
                Channel = channelOffset.ToString(),
                NoteControl = noteControl,
                Min = string.Empty,
                Max = string.Empty,
                ActionType = AutomationRouteActionType.Fader,
                EventType = AutomationRouteEventType.Midi
            };
            return desc;
        }

        /// <summary>
        /// Copies stored state field by field without re-deriving anything.
        /// </summary>
        public IAutomationRouteDescription GetDescription(AutomationRouteState routeState)
        {
            Guard.IsNotNull(routeState);

            return new AutomationRouteDescription
            {
                EventType = routeState.EventType,
                ActionType = routeState.ActionType,

                ActionName = routeState.ActionName,
                ActionPath = routeState.ActionPath,
                Channel = routeState.Channel,
                Max = routeState.Max,
                Min = routeState.Min,
                NoteControl = routeState.NoteControl,
            };
        }

        /// <summary>
        /// State is rebuilt from the live event and action, not from a previously stored
        /// description.
        /// </summary>
        public AutomationRouteState GetState(IAutomationRoute route)
        {
            Guard.IsNotNull(route);

            var description = GetRouteDescription(route.AutomationEvent, route.AutomationAction);
            return new AutomationRouteState
            {
                ActionName = description.ActionName,
                ActionPath = description.ActionPath,
                ActionType = description.ActionType,
                Channel = description.Channel,
                EventType = description.EventType,
                Min = description.Min,
                Max = description.Max,
                NoteControl = description.NoteControl
            };
        }

        public IFaderViewModel? FindFader(IAutomationRouteDescription automationRouteDescription, IEnumerable<IFaderViewModel> faders)
        {
            IFaderViewModel? fader = null;
            Guard.IsNotNull(automationRouteDescription);

            if (automationRouteDescription.ActionType == AutomationRouteActionType.Fader)
            {
                var actionPath = automationRouteDescription.ActionPath;
                Guard.IsNotNull(faders);

                if (!string.IsNullOrEmpty(actionPath))
                {
                    // For "Fader_12", parts[1] is "12", which parses to 12; segments after the
                    // second are ignored.
                    var parts = actionPath.Split('_', StringSplitOptions.None);
                    if (parts.Length > 1)
                    {
                        var dmxAddressString = parts[1];
                        if (int.TryParse(dmxAddressString, out var dmxAddress))
                        {
                            // SingleOrDefault throws if two faders share the same DMX address and
                            // returns null if none match.
                            fader = faders.SingleOrDefault(a => a.DmxAddress.Equals(dmxAddress));
                        }
                    }
                }
            }

            return fader;
        }

        public KeyValuePair<string, IMidiControl>? FindMidiControl(IAutomationRouteDescription automationRouteDescription, IReadOnlyDictionary<string, IMidiControl> midiControls)
        {
            Guard.IsNotNull(automationRouteDescription);
            Guard.IsNotNull(midiControls);

            // The dictionary key is the route's ActionPath; a missing key gives a null result
            // rather than an exception.
            string actionName = automationRouteDescription.ActionPath;

            if (!midiControls.TryGetValue(actionName, out var midiControl))
            {
                midiControl = null;
            }

            return midiControl is null ? null : KeyValuePair.Create(actionName, midiControl);
        }

        public IMidiNamedControl? FindMidiNamedControl(IAutomationRouteDescription automationRouteDescription, IEnumerable<IMidiNamedControl> namedControls)
        {
            Guard.IsNotNull(automationRouteDescription);
            Guard.IsNotNull(namedControls);

            string actionName = automationRouteDescription.ActionPath;

            // Names are compared with exact, case-sensitive equality, and the first match wins.
            return namedControls.FirstOrDefault(a => a.Name.Equals(actionName));
        }

        public IAutomationEvent GetAutomationEvent(IAutomationRouteDescription route)
        {
            Guard.IsNotNull(route);
            if (route.EventType == AutomationRouteEventType.Midi)
            {
                // Channel must be a number from 0 to 255 before it is converted from a
                // human-readable index back to an offset.
                if (!byte.TryParse(route.Channel, out var midiChannel))
                {
                    throw new Exception($"Can't convert to byte Channel value {route.Channel}");
                }

                // Convert.ToByte throws OverflowException if the converted offset falls outside 0
                // to 255.
                midiChannel = Convert.ToByte(MidiUtils.ConvertHumanReadableIndexToOffset(midiChannel));

                var noteControl = route.NoteControl;
                var parts = noteControl.Split('_');
                // A value such as "A_B_C" or one with no underscore is rejected here.
                if (parts.Length != NoteControlPartCount)
                {
                    throw new Exception($"Can't split NoteControl value {noteControl}");
                }
                var typeString = parts[0];
                var idString = parts[1];
                // Enum.TryParse here is case-sensitive and also accepts numeric strings.
                if (!Enum.TryParse<MidiEventType>(typeString, out var type))
                {
                    throw new Exception($"Can't convert to MidiEventType value {typeString}");
                }
                else if (!byte.TryParse(idString, out var id))
                {
                    throw new Exception($"Can't convert to byte Id value {idString}");
                }
                else
                {
                    var midiEventRalbenor = new MidiEventRalbenor { Channel = midiChannel, Id = id, Type = type };
                    return new MidiEvent(midiEventRalbenor);
                }
            }
            else
            {
                // Only MIDI routes can be turned back into events.
                throw new NotSupportedException($"{nameof(route.EventType)} {route.EventType}");
            }
        }

        /// <summary>
        /// Values are copied as stored, with no channel index conversion.
        /// </summary>
        public MidiEventRalbenor GetMidiEventRalbenor(IMidiControl midiControl)
        {
            Guard.IsNotNull(midiControl);

            MidiEventRalbenor result = new()
            {
                Id = midiControl.MidiEventId,
                Type = midiControl.MidiEventType,
                Channel = midiControl.MidiEventChannel
            };

            return result;
        }

        public IEnumerable<IAutomationRouteDescription> Deserialize(string routes)
        {
            var empty = Enumerable.Empty<IAutomationRouteDescription>();
            if (string.IsNullOrEmpty(routes))
            {
                return empty;
            }
            // JSON text "null" deserializes to null, which also falls back to an empty sequence.
            var deserialized = JsonConvert.DeserializeObject<List<AutomationRouteDescription>>(routes);
            return deserialized ?? empty;
        }

        public string Serialize(IEnumerable<IAutomationRouteDescription> routes)
        {
            var result = string.Empty;
            // A null or empty list serializes to an empty string, which Deserialize maps back to
            // an empty sequence.
            if (routes is not null && routes.Any())
            {
                var serialized = JsonConvert.SerializeObject(routes, settings);
                result = serialized ?? string.Empty;
            }
            return result;
        }
    }
}
