// Stand-in for Melanchall.DryWetMidi.Multimedia: input devices and the hot-plug watcher, over
// stand-in devices plugged in through StandInInputDevices (no MIDI hardware on this machine).
using Melanchall.DryWetMidi.Core;

namespace Melanchall.DryWetMidi.Multimedia;

public sealed class MidiEventReceivedEventArgs(MidiEvent midiEvent) : EventArgs
{
    public MidiEvent Event { get; } = midiEvent;
}

public sealed class DeviceAddedRemovedEventArgs(string deviceName) : EventArgs
{
    public string DeviceName { get; } = deviceName;
}

/// <summary>A handle on one input port; GetAll returns a new handle per port each call.</summary>
public sealed class InputDevice : IDisposable
{
    private readonly StandInInputDevices.Port _port;
    private bool _listening;
    private bool _disposed;

    private InputDevice(StandInInputDevices.Port port) => _port = port;

    public string Name => _port.Name;

    public event EventHandler<MidiEventReceivedEventArgs>? EventReceived;

    public static IEnumerable<InputDevice> GetAll() => StandInInputDevices.Ports.Select(p => new InputDevice(p)).ToArray();

    public void StartEventsListening()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_listening) return;
        _listening = true;
        _port.Received += OnReceived;
    }

    public void StopEventsListening()
    {
        if (!_listening) return;
        _listening = false;
        _port.Received -= OnReceived;
    }

    private void OnReceived(MidiEvent e) => EventReceived?.Invoke(this, new MidiEventReceivedEventArgs(e));

    public void Dispose()
    {
        StopEventsListening();
        _disposed = true;
    }
}

public sealed class DevicesWatcher
{
    public static DevicesWatcher Instance { get; } = new();

    private DevicesWatcher() { }

    public event EventHandler<DeviceAddedRemovedEventArgs>? DeviceAdded;
    public event EventHandler<DeviceAddedRemovedEventArgs>? DeviceRemoved;

    internal void RaiseAdded(string name) => DeviceAdded?.Invoke(this, new DeviceAddedRemovedEventArgs(name));
    internal void RaiseRemoved(string name) => DeviceRemoved?.Invoke(this, new DeviceAddedRemovedEventArgs(name));
}

/// <summary>
/// The stand-in's own side: plugs and unplugs input ports and plays events into them, the way a
/// controller connected to the machine would.
/// </summary>
public static class StandInInputDevices
{
    private static readonly List<Port> s_ports = new();

    internal static IReadOnlyList<Port> Ports { get { lock (s_ports) return s_ports.ToArray(); } }

    public static Port Plug(string name)
    {
        var port = new Port(name);
        lock (s_ports) s_ports.Add(port);
        DevicesWatcher.Instance.RaiseAdded(name);
        return port;
    }

    public sealed class Port : IDisposable
    {
        internal Port(string name) => Name = name;

        public string Name { get; }

        internal event Action<MidiEvent>? Received;

        /// <summary>Delivers an event to every handle listening on this port.</summary>
        public void Play(MidiEvent midiEvent) => Received?.Invoke(midiEvent);

        /// <summary>Unplugs the port.</summary>
        public void Dispose()
        {
            bool removed;
            lock (s_ports) removed = s_ports.Remove(this);
            if (removed) DevicesWatcher.Instance.RaiseRemoved(Name);
        }
    }
}
