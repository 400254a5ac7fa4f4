using System;
using System.Collections.Generic;
using Melanchall.DryWetMidi.Multimedia;
using Serilog;

namespace RALBENOR.Midi {
    /// <summary>
    /// MIDI-Eingabegeräte-Watcher auf Basis von DryWetMidi.
    /// Stellt einen Listener für MIDI-Eingabegeräte sowie
    /// eine zustandsbasierte Enumeration bereit.
    /// </summary>
    public sealed class DryWetMidiDeviceWatcher : IMidiDeviceWatcher {
        /// <summary>
        /// Enumerates the connected inputs; called once in Start and again on every Refresh, so it
        /// must tolerate being called repeatedly.
        /// </summary>
        private readonly Func<IReadOnlyList<MidiInputDeviceInfo>> _readInputs;
        private readonly MidiInputListTracker _tracker = new();
        private readonly object _syncRoot = new();

        private DevicesWatcher? _deviceWatcher;
        private bool _started;
        private bool _disposed;

        /// <summary>
        /// Erstellt einen neuen MIDI-Eingabegeräte-Watcher.
        /// </summary>
        public DryWetMidiDeviceWatcher() :
            this(MidiInputList.ReadFromSystem) { }

        /// <summary>
        /// Erstellt einen neuen MIDI-Eingabegeräte-Watcher mit einer angepassten Geräteenumeration.
        /// </summary>
        /// <param name="readInputs">Methode zur Enumeration der aktuell verbundenen MIDI-Eingabegeräte.</param>
        /// <exception cref="ArgumentNullException">Wenn kein Methodenzeiger für die Geräteenumeration übergeben wurde.</exception>
        public DryWetMidiDeviceWatcher(Func<IReadOnlyList<MidiInputDeviceInfo>> readInputs) {
            this._readInputs = readInputs ?? throw new ArgumentNullException(nameof(readInputs));
        }

        /// <inheritdoc/>
        public event Action<IReadOnlyList<MidiInputDeviceInfo>>? InputsChanged;

        /// <inheritdoc/>
        public IReadOnlyList<MidiInputDeviceInfo> CurrentInputs => _tracker.Current;

        // == Methods ====================================================================================================================

        /// <inheritdoc/>
        public void Start() {
            // Start and Dispose share this lock, so a disposed watcher is never started and a
            // second Start is a no-op.
            lock (_syncRoot) {
                if (_started || _disposed) {
                    return;
                }

                // The snapshot is taken before subscribing, so CurrentInputs is filled even if the
                // device watcher below cannot be obtained; an enumeration that throws leaves the
                // watcher unstarted, so a later Start tries again.
                _tracker.Reset(_readInputs());
                _started = true;

                try {
                    _deviceWatcher = DevicesWatcher.Instance;
                    _deviceWatcher.DeviceAdded += OnDevicesChanged;
                    _deviceWatcher.DeviceRemoved += OnDevicesChanged;
                }
                catch (Exception exception) {
                    _deviceWatcher = null;
                    Log.Information(exception, "Failed to start DryWetMidi device watcher.");
                }
            }
        }

        /// <summary>
        /// Aktualisiert den Zustand der verbundenen MIDI-Eingabegeräte.
        /// </summary>
        private void OnDevicesChanged(object? sender, DeviceAddedRemovedEventArgs e) {
            Refresh();
        }

        /// <inheritdoc/>
        public void Refresh() {
            // Refresh runs outside the lock, both from device notifications and from callers, so
            // it only checks the disposed flag and leaves change detection to the tracker.
            if (_disposed) {
                return;
            }

            IReadOnlyList<MidiInputDeviceInfo> inputs;
            try {
                inputs = _readInputs();
            }
            catch (Exception exception) {
                Log.Warning(exception, "Failed to read currently connected MIDI input devices.");
                // A failed enumeration keeps the last known list and raises no event.
                return;
            }

            // The event fires only when the tracker reports a difference, so repeated
            // notifications for the same device set stay silent.
            if (_tracker.TryUpdate(inputs, out IReadOnlyList<MidiInputDeviceInfo> currentInputs)) {
                InputsChanged?.Invoke(currentInputs);
            }
        }

        /// <inheritdoc/>
        public void Dispose() {
            lock (_syncRoot) {
                if (_disposed) {
                    return;
                }

                _disposed = true;

                // Unsubscribing matters because the device watcher is a shared instance and would
                // otherwise keep this object alive and calling Refresh.
                DevicesWatcher? deviceWatcher = _deviceWatcher;
                if (deviceWatcher is not null) {
                    deviceWatcher.DeviceAdded -= OnDevicesChanged;
                    deviceWatcher.DeviceRemoved -= OnDevicesChanged;
                    _deviceWatcher = null;
                }

                // Clearing the handlers stops late notifications from reaching subscribers after
                // disposal.
                InputsChanged = null;
            }
        }
    }
}
