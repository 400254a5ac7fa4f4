// Stand-in for managed-midi's RtMidi backend (Commons.Music.Midi.RtMidi): port enumeration and an
// input device delivering messages through the native-style callback, over stand-in ports plugged
// in through StandInRtMidiPorts (no MIDI hardware on this machine).
using System.Runtime.InteropServices;

namespace Commons.Music.Midi.RtMidi;

public unsafe delegate void RtMidiCCallback(double timestamp, byte* message, long size, IntPtr userData);

public sealed class RtMidiAccess
{
    public IEnumerable<IMidiPortDetails> Inputs =>
        StandInRtMidiPorts.Ports.Select((p, i) => (IMidiPortDetails)new PortDetails(i.ToString(), p.Name)).ToArray();

    private sealed record PortDetails(string Id, string Name) : IMidiPortDetails;
}

public static class MidiDeviceManager
{
    public static RtMidiInputDevice OpenInput(int deviceId)
    {
        var ports = StandInRtMidiPorts.Ports;
        if ((uint)deviceId >= (uint)ports.Count) throw new ArgumentOutOfRangeException(nameof(deviceId));
        return new RtMidiInputDevice(ports[deviceId]);
    }
}

public sealed class RtMidiInputDevice
{
    private readonly StandInRtMidiPorts.Port _port;
    private RtMidiCCallback? _callback;
    private IntPtr _userData;
    private bool _ignoreSysex = true, _ignoreTiming = true, _ignoreSense = true;

    internal RtMidiInputDevice(StandInRtMidiPorts.Port port)
    {
        _port = port;
        _port.Received += OnReceived;
    }

    public void SetIgnoredTypes(bool midiSysex, bool midiTime, bool midiSense)
    {
        _ignoreSysex = midiSysex;
        _ignoreTiming = midiTime;
        _ignoreSense = midiSense;
    }

    public void SetCallback(RtMidiCCallback callback, IntPtr userData)
    {
        _callback = callback;
        _userData = userData;
    }

    public void CancelCallback() => _callback = null;

    public void Close() => _port.Received -= OnReceived;

    private unsafe void OnReceived(double timestamp, byte[] message)
    {
        if (message.Length > 0)
        {
            byte status = message[0];
            if (_ignoreSysex && status == MidiEvent.SysEx1) return;
            if (_ignoreTiming && status is MidiEvent.MidiClock or MidiEvent.MidiTick or MidiEvent.MtcQuarterFrame) return;
            if (_ignoreSense && status == MidiEvent.ActiveSense) return;
        }

        fixed (byte* p = message)
        {
            _callback?.Invoke(timestamp, p, message.Length, _userData);
        }
    }
}

/// <summary>The stand-in's own side: plugs input ports and plays raw MIDI bytes into them.</summary>
public static class StandInRtMidiPorts
{
    private static readonly List<Port> s_ports = new();

    internal static IReadOnlyList<Port> Ports { get { lock (s_ports) return s_ports.ToArray(); } }

    public static Port Plug(string name)
    {
        var port = new Port(name);
        lock (s_ports) s_ports.Add(port);
        return port;
    }

    public sealed class Port : IDisposable
    {
        internal Port(string name) => Name = name;

        public string Name { get; }

        internal event Action<double, byte[]>? Received;

        public void Play(double timestamp, params byte[] message) => Received?.Invoke(timestamp, message);

        public void Dispose()
        {
            lock (s_ports) s_ports.Remove(this);
        }
    }
}
