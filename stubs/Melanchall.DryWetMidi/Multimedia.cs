// Stand-in for Melanchall.DryWetMidi.Multimedia: input devices and the hot-plug watcher, over
// stand-in devices plugged in through StandInInputDevices (no MIDI hardware on this machine).
// A run plugs its ports from the setting MIDI_STANDIN (environment variable):
//   NAME@127.0.0.1:PORT[;NAME2@127.0.0.1:PORT2...]
// each port plays the MIDI channel messages (raw bytes, one a datagram) sent to its UDP endpoint.
using System.Net;
using System.Net.Sockets;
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
    /// <summary>Name of the setting that lists a run's stand-in ports.</summary>
    public const string PortsSetting = "MIDI_STANDIN";

    private static readonly List<Port> s_ports = new();

    static StandInInputDevices()
    {
        foreach (var entry in (Environment.GetEnvironmentVariable(PortsSetting) ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var at = entry.LastIndexOf('@');
            var port = new Port(entry[..at]);
            s_ports.Add(port);
            var socket = new UdpClient(IPEndPoint.Parse(entry[(at + 1)..]));
            new Thread(() => { while (true) if (Parse(socket.ReceiveAsync().Result.Buffer) is { } e) port.Play(e); }) { IsBackground = true }.Start();
        }
    }

    /// <summary>A channel message's bytes as the event DryWetMidi reads from them (status, data 1, data 2).</summary>
    private static MidiEvent? Parse(byte[] m) => (m[0] & 0xF0) switch
    {
        0x90 when m[2] > 0 => new NoteOnEvent(m[1], m[2]) { Channel = (byte)(m[0] & 0x0F) },
        0x80 or 0x90 => new NoteOffEvent(m[1], m[2]) { Channel = (byte)(m[0] & 0x0F) },
        0xB0 => new ControlChangeEvent(m[1], m[2]) { Channel = (byte)(m[0] & 0x0F) },
        0xC0 => new ProgramChangeEvent(m[1]) { Channel = (byte)(m[0] & 0x0F) },
        _ => null, // other messages are not played
    };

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
