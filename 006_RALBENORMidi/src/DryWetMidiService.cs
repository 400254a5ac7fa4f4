/*
 * Connects the shared MIDI service base to DryWetMidi input devices. A scan enumerates the
 * system's devices, prunes and extends the inherited `Inputs` list by device name, lets the base
 * class run its own scan, and then disposes every enumerated device. Selecting an input closes any
 * open port, enumerates again, keeps only the device whose name matches and starts listening on
 * it. Each received event is first reported as a raw string and then converted into a
 * `MidiEventRalbenor` for the base class to process. The open device lives in `_deviceInput` from
 * `SelectInput` until `ClosePort` releases it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using RALBENOR.Utils;
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Multimedia;
using Serilog;
using MidiEventType = RALBENOR.Data.MidiEventType;

namespace RALBENOR.Midi {
    /// <summary>
    /// Service für Midi auf Basis von DryWetMidi
    /// </summary>
    public sealed class DryWetMidiService : MidiServiceBase {
        // State -------
        private Melanchall.DryWetMidi.Multimedia.InputDevice? _deviceInput = null;

        /// <summary>
        /// Holds no state of its own beyond the open device, so all dependencies go straight to the
        /// base class.
        /// </summary>
        public DryWetMidiService(MidiConfig config,
            IRalbenorLogger logger,
            IFilesystemProvider filesystemProvider,
            IAppSettings appSettings,
            IMidiDeviceProvider midiDeviceProvider,
            ITempoCalculator tempoCalculator) :
            base(config, logger, filesystemProvider, appSettings, midiDeviceProvider, tempoCalculator) {
        }

        // == MidiServiceBase implementation ======================================================================

        /// <summary>
        /// Prüft die verfügbaren Midi Eingabegeräte in "Inputs" und übernimmt diese in die Listen
        /// </summary>
        public override void ScanForDevices() {
            // Materialized once so that the same device instances are compared, handed to
            // `FollowChosenInput` and disposed in the `finally` block below.
            var allInputDevices = GetAllInputDevicesSafely().ToList();
            try {
                RemoveNonExistingInputs(allInputDevices);

                var unloadableInputs = GetUnloadableInputs(allInputDevices);
                
                RemoveUnloadableInputsFromList(unloadableInputs);

                base.ScanForDevices();
                FollowChosenInput(allInputDevices.Select(d => d.Name).ToList());
            }
            finally {
                // Scan candidates are only needed for their names, so each one is released even if
                // a step above throws; a failing dispose is logged and the loop moves on to the
                // next device.
                foreach (var inputDevice in allInputDevices) {
                    try {
                        inputDevice.Dispose();
                    }
                    catch (Exception exception) {
                        Log.Warning(exception, "Failed while discarding an input device scan candidate.");
                    }
                }
            }
        }

        /// <summary>
        /// Never throws: if enumeration fails, the result is an empty sequence, and a scan then
        /// finds no devices, so every removable entry counts as missing.
        /// </summary>
        private static IEnumerable<InputDevice> GetAllInputDevicesSafely() {
            IEnumerable<InputDevice> allInputDevices = Array.Empty<InputDevice>();

            try {
                allInputDevices = InputDevice.GetAll();
            }
            catch (Exception exception) {
                Log.Error(exception, "Failed while enumerating input devices for scan.");
            }

            return allInputDevices;
        }

        /// <summary>
        /// Entferne Inputs aus der Quellliste, die nicht mehr vorhanden sind.
        /// </summary>
        private void RemoveNonExistingInputs(IEnumerable<InputDevice> allInputDevices) {
            // `NO_INPUT` and the chosen input are kept even when no device of that name is
            // connected. The query is copied to an array before any removal, so `Inputs` is not
            // changed while it is being enumerated.
            var removableInputs = Inputs.Where(input
                => !input.Equals(NO_INPUT)
                   && !IsChosenInput(input.Name)
                   && !allInputDevices.Any(d => d.Name.Equals(input.Name))).ToArray();

            for (var i = 0; i < removableInputs.Length; i++) {
                Inputs.Remove(removableInputs[i]);
            }
        }

        /// <summary>
        /// Gibt eine Liste der Inputs zurück, die nicht in der Zielliste existieren,
        /// bzw. noch nicht geladen werden konnten
        /// </summary>
        private IEnumerable<InputDevice> GetUnloadableInputs(IEnumerable<InputDevice> allInputDevices) {
            // Only devices whose name is not yet in `Inputs` get a new entry.
            var allInputDevicesArr = allInputDevices.ToArray();
            var unloadableInputs = new List<InputDevice>();

            try {
                for (var i = 0; i < allInputDevicesArr.Count(); i++) {
                    var inputDevice = allInputDevicesArr.ElementAt(i);
                    if (Inputs.Any(i => i.Name.Equals(inputDevice.Name)) == false) {
                        try {
                            // The `Id` is the device's position in this scan, so the third
                            // enumerated device gets "2"; the same device can receive a different
                            // `Id` in a later scan if the order changes.
                            var newInputItem = new MidiPortItem() {
                                Id = i.ToString(),
                                Name = inputDevice.Name,
                            };

                            Inputs.Add(newInputItem);
                        }
                        catch (Exception) {
                            // A device whose entry could not be created is collected here, and
                            // `RemoveUnloadableInputsFromList` removes any entry of that name.
                            unloadableInputs.Add(inputDevice);
                        }
                    }
                }
            }
            catch (Exception exception) {
                // An unexpected failure is logged, and the devices collected up to that point are
                // still returned.
                Logger.LogException(exception);
            }

            return unloadableInputs;
        }

        private void RemoveUnloadableInputsFromList(IEnumerable<InputDevice> unloadableInputs) {
            foreach (var unloadableInput in unloadableInputs) {
                // Expects at most one entry per name; `SingleOrDefault` throws if there are more.
                var existingInputItem = Inputs.Where(input
                    => input.Name == unloadableInput.Name).SingleOrDefault();

                if (existingInputItem is null) continue;

                // The selection is reset before the entry is removed, so `SelectedInput` never
                // points at an entry that is no longer in the list.
                if (existingInputItem.Equals(SelectedInput)) {
                    SelectedInput = NO_INPUT;
                }

                Inputs.Remove(existingInputItem);
            }
        }


        /// <summary>
        /// Verbindung zum aktuell geöffneten Gerät schließen.
        /// </summary>
        protected override void ClosePort() {
            // The field is cleared before the device is shut down, so `_deviceInput` is already
            // null while the device is stopped and disposed.
            var currentDeviceInput = _deviceInput;

            if (currentDeviceInput is null) return;

            _deviceInput = null;
            // Unsubscribing first stops events from reaching `ProcessEvent` while the device shuts
            // down.
            currentDeviceInput.EventReceived -= OnDeviceManagerEventReceived;

            // A failure to stop listening is only logged, so the device is still disposed.
            try {
                currentDeviceInput.StopEventsListening();
            }
            catch (Exception exception) {
                Log.Warning(exception, "Failed to stop listening on the currently connected MIDI input device.");
            }

            currentDeviceInput.Dispose();
        }


        /// <summary>
        /// Die Eingabe mit dem angegebenen Namen öffnen.
        /// </summary>
        /// <param name="input">Die zu öffnende Eingabe.</param>
        public override void SelectInput(MidiPortItem? input) {
            Logger.LogInfo($"[{nameof(DryWetMidiService)}] {nameof(SelectInput)} : Input is Null = {input == null} : {input?.Name}");

            // The previous port is closed before the new one is looked up, so at most one device
            // listens at a time.
            ClosePort();

            var allInputDevices = GetAllInputDevicesSafely().ToList();

            InputDevice? selectedDevice = null;
            try {
                // A null `input` makes the name null, and `Equals(null)` is false for every
                // device, so the result is `NO_INPUT`.
                selectedDevice = allInputDevices.FirstOrDefault(i => i.Name.Equals(input?.Name));
                if (selectedDevice is null) {
                    SelectedInput = NO_INPUT;
                    return;
                }

                // The matched device is owned by `_deviceInput` from here on and is released by
                // `ClosePort`. This also holds if `StartEventsListening` throws, because the
                // `finally` block skips it.
                _deviceInput = selectedDevice;
                selectedDevice.EventReceived += OnDeviceManagerEventReceived;
                selectedDevice.StartEventsListening();
            }
            finally {
                // Every other enumerated device is disposed; only the selected one stays open.
                foreach (var inputDevice in allInputDevices) {
                    if (inputDevice == selectedDevice) {
                        continue;
                    }

                    try {
                        inputDevice.Dispose();
                    }
                    catch (Exception exception) {
                        Log.Warning(
                            exception,
                            "Failed while discarding an input device while opening a MIDI input.");
                    }
                }
            }
        }

        private void OnDeviceManagerEventReceived(object? sender, MidiEventReceivedEventArgs eventArgs) {
            var midiEvent = eventArgs.Event;

            // Events without a payload are dropped before conversion.
            if (midiEvent is null) { return; }

            eventArgs_MessageEvent(midiEvent);
        }

        private byte ClampMidiByte(int value, string context) {
            // The range is 0 to 255, not the 7-bit MIDI range. For example, 300 becomes 255 and -1
            // becomes 0, and each change is logged.
            var clampedValue = Math.Clamp(value, 0, 0xFF);
            if (clampedValue != value) {
                Logger.LogInfo($"[{nameof(DryWetMidiService)}] {nameof(ConvertToMidiEventRalbenor)} : Clamped {context} value {value} to {clampedValue}.");
            }

            return Convert.ToByte(clampedValue);
        }

        /// <summary>
        /// Konvertiert ein midiEvent von Drywetmidi in ein MidiEventRalbenor Objekt.
        /// </summary>
        /// <param name="midiEvent"></param>
        /// <returns></returns>
        public MidiEventRalbenor ConvertToMidiEventRalbenor(MidiEvent midiEvent) {
            // Starts as `Undefined` with all values zero, and this is what is returned for any
            // event type not listed below.
            var midiEventRalbenor = new MidiEventRalbenor() {
                Type = MidiEventType.Undefined,
                Channel = 0,
                Id = 0,
                Value = 0
            };

            // Each branch compares the DryWetMidi event type with the mapped local type. A branch
            // fills in data only if the object is also of the matching class, otherwise the result
            // stays `Undefined`.
            if (midiEvent.EventType == MidiEventType.ActiveSensing.ToMidiEventType()) {
                midiEventRalbenor.Type = MidiEventType.ActiveSensing;
            }
            else if (midiEvent.EventType == MidiEventType.Clock.ToMidiEventType()) {
                midiEventRalbenor.Type = MidiEventType.Clock;
            }
            else if (midiEvent.EventType == MidiEventType.Continue.ToMidiEventType()) {
                midiEventRalbenor.Type = MidiEventType.Continue;
            }
            else if (midiEvent.EventType == MidiEventType.NoteOn.ToMidiEventType()) {
                if (midiEvent is NoteOnEvent noteOnEvent) {
                    midiEventRalbenor.Type = MidiEventType.NoteOn;
                    midiEventRalbenor.Channel = (byte)noteOnEvent.Channel;
                    midiEventRalbenor.Id = ClampMidiByte(noteOnEvent.NoteNumber, "note");
                    midiEventRalbenor.Value = ClampMidiByte(noteOnEvent.Velocity, "velocity");
                }
            }
            else if (midiEvent.EventType == MidiEventType.NoteOff.ToMidiEventType()) {
                if (midiEvent is NoteOffEvent noteOffEvent) {
                    midiEventRalbenor.Type = MidiEventType.NoteOff;
                    midiEventRalbenor.Channel = (byte)noteOffEvent.Channel;
                    midiEventRalbenor.Id = ClampMidiByte(noteOffEvent.NoteNumber, "note");
                    midiEventRalbenor.Value = ClampMidiByte(noteOffEvent.Velocity, "velocity");
                }
            }
            else if (midiEvent.EventType == MidiEventType.ControlChange.ToMidiEventType()) {
                if (midiEvent is ControlChangeEvent controlChangeEvent) {
                    midiEventRalbenor.Type = MidiEventType.ControlChange;
                    midiEventRalbenor.Channel = (byte)controlChangeEvent.Channel;
                    // Control number and value are cast directly, without clamping.
                    midiEventRalbenor.Id = (byte)controlChangeEvent.ControlNumber;
                    midiEventRalbenor.Value = (byte)controlChangeEvent.ControlValue;
                }
            }
            else if (midiEvent.EventType == MidiEventType.ProgramChange.ToMidiEventType()) {
                if (midiEvent is ProgramChangeEvent programChangeEvent) {
                    midiEventRalbenor.Type = MidiEventType.ProgramChange;
                    midiEventRalbenor.Channel = (byte)programChangeEvent.Channel;
                    // Program changes carry no id; the program number goes into `Value`.
                    midiEventRalbenor.Id = 0;
                    midiEventRalbenor.Value = (byte)programChangeEvent.ProgramNumber;
                }
            }

            return midiEventRalbenor;
        }

        /// <summary>
        /// A null string from `ToString` becomes an empty string.
        /// </summary>
        public string ConvertMidiEventToString(MidiEvent midiEvent) => midiEvent.ToString() ?? string.Empty;

        private void eventArgs_MessageEvent(MidiEvent midiEvent) {
            var messageStr = ConvertMidiEventToString(midiEvent);

            // The raw text is reported before the converted event is processed.
            OnRawMidiEventReceived(messageStr);

            var midiEventRalbenor = ConvertToMidiEventRalbenor(midiEvent);

            ProcessEvent(midiEventRalbenor);
        }

        /// <summary>
        /// Needs no setup; devices are opened only by `SelectInput`.
        /// </summary>
        protected override void Initialize() {
        }
    }
}
