/*
 * Turns the device patch store into MIDI ports for the UI and builds MIDI output devices from
 * them. Patch state changes reach InputDeviceChanged through a throttled Rx subscription, and
 * input changes reach it through the watcher's InputsChanged event; both paths post the event to
 * the Avalonia UI thread. Port lists and device configs are read from patchStore.Current at call
 * time, so each call sees the latest patch state. A port's Id holds the device Address, and
 * CreateDevice uses it to find the stored device.
 */
using Avalonia.Threading;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Data.Services;
using RALBENOR.Midi;
using RALBENOR.Output;
using RALBENOR.Output.OutputDevices;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive.Linq;

namespace RALBENOR.Utils.Devices;

public sealed class MidiDeviceProvider : IMidiDeviceProvider, IDisposable
{
    private readonly IMidiDeviceWatcher deviceWatcher;
    private readonly IOutputService outputService;
    private readonly IDevicePatchStore patchStore;

    public MidiDeviceProvider(IOutputService outputService, IOutputDeviceClassificator outputDeviceClassificator, IDevicePatchStore patchStore, IMidiDeviceWatcher deviceWatcher)
    {
        Guard.IsNotNull(outputService);
        Guard.IsNotNull(outputDeviceClassificator);
        Guard.IsNotNull(patchStore);
        Guard.IsNotNull(deviceWatcher);

        this.outputService = outputService;
        this.patchStore = patchStore;
        this.deviceWatcher = deviceWatcher;

        // Throttling waits until the patch has been quiet for a second, so a burst of store
        // changes raises one notification. That notification arrives on a scheduler thread and
        // is posted to the UI thread. The subscription is not stored, so Dispose does not end it.
        this.patchStore.StateChanged
            .Throttle(TimeSpan.FromSeconds(1))
            .Subscribe(OnMidiDevicesUpdated);

        // The handler is attached before Start so that no InputsChanged raised while the watcher
        // starts is missed.
        this.deviceWatcher.InputsChanged += OnDevicesChanged;
        this.deviceWatcher.Start();
    }

    /// <summary>
    /// The watcher's list is ignored; subscribers re-read ports through GetInputDevices, which
    /// reads the patch store rather than the watcher.
    /// </summary>
    private void OnDevicesChanged(IReadOnlyList<MidiInputDeviceInfo> list)
    {
        Dispatcher.UIThread.Post(() => InputDeviceChanged?.Invoke(this, EventArgs.Empty));
    }

    public void Dispose()
    {
        // Detaches only the watcher handler.
        this.deviceWatcher.InputsChanged -= OnDevicesChanged;
    }

    public event EventHandler? InputDeviceChanged;

    /// <summary>
    /// Matches the port's Id against device Addresses, and takes the first match if several devices
    /// share an address.
    /// </summary>
    public IMidiDevice CreateDevice(MidiPortItem port)
    {
        var device = patchStore.Current.Devices.FirstOrDefault(d => d.Address == port.Id);

        if (device is null)
        {
            // ThrowHelper always throws, and the `return null!` after it exists only to satisfy
            // the compiler's flow analysis.
            ThrowHelper.ThrowInvalidOperationException($"Device not found in store: {port}");
            return null!;
        }

        // DisplayName fills both DeviceName and Name, and HasMidi is forced on, whatever the
        // store's runtime state says.
        OutputConfig config = new()
        {
            Address = device.Address,
            Type = device.Type,
            Method = device.Method,
            DeviceName = device.DisplayName,
            Name = device.DisplayName,
            HasMidi = true,
        };

        return outputService.GetOrCreateMidiDevice(config);
    }

    public IEnumerable<MidiPortItem> GetInputDevices()
    {
        var state = patchStore.Current;

        // A device is listed only when a runtime state with the same DeviceId exists and has
        // HasMidi true; a device with no runtime state is left out. The result is an immutable
        // snapshot, so later store changes do not change it.
        var devices = state.Devices
            .Where(d => state.RuntimeStates
                .FirstOrDefault(r => r.DeviceId == d.DeviceId)?.HasMidi == true)
            .Select(d => new MidiPortItem
            {
                Name = d.DisplayName,
                Id = d.Address
            })
            .ToImmutableArray();

        return devices;
    }

    /// <summary>
    /// Mirrors CreateDevice: Id is set from Address, so the port this returns can be passed back to
    /// CreateDevice.
    /// </summary>
    public MidiPortItem GetMidiConfig(OutputConfig config) =>
        new() { Name = config.DeviceName, Id = config.Address };

    private void OnMidiDevicesUpdated(DevicePatchState _)
    {
        Dispatcher.UIThread.Post(() => InputDeviceChanged?.Invoke(this, EventArgs.Empty));
    }
}
