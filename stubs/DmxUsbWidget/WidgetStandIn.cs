// Stand-in for a USB DMX widget (DMX-USB-Pro label protocol: 0x7E label lenLSB lenMSB data 0xE7)
// as it sits behind the FTDI D2XX driver. It listens on 127.0.0.1; the FTD2XX_NET stand-in connects
// to it when the program opens the widget's serial number (setting FTD2XX_STANDIN=SERIAL@127.0.0.1:PORT).
// It answers the labels the program sends: 3 (get params), 4 (set params), 6 (send DMX),
// 8 (receive DMX on change), 10 (serial number), 14 (hardware version), and emits 5 (received DMX).
// As a DinPixie it also keeps the parameter block the host writes (message 0x0F) and answers a
// parameter request (message 5 from the host): firmware, beta number, dropped-update count, block.
// As a DMX USB Pro Mk2 it holds a standalone-show memory: label 0xE8 carries "ERB"+block (erase a
// 256-byte block), "WRB"+position+data (write) and the start/stop words, 0xE9 asks for the memory
// size and busy flag, 0xEA reads length bytes at a position (answered with position + data).
using System.Net;
using System.Net.Sockets;

namespace DmxUsbWidget;

public sealed class WidgetStandIn : IDisposable
{
    public const byte StartCode = 0x7E;
    public const byte EndCode = 0xE7;
    public const byte GetParamsLabel = 3;
    public const byte SetParamsLabel = 4;
    public const byte ReceivedDmxLabel = 5;
    public const byte SendDmxLabel = 6;
    public const byte ReceiveOnChangeLabel = 8;
    public const byte SerialNumberLabel = 10;
    public const byte HardwareVersionLabel = 14;
    public const byte PixieGetParamsMessage = 5;
    public const byte PixieSetParamsMessage = 0x0F;
    public const byte ShowControlLabel = 0xE8;
    public const byte ShowQueryLabel = 0xE9;
    public const byte ShowReadLabel = 0xEA;
    public const int ShowBlockSize = 256;

    private TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly object _gate = new();
    private readonly List<NetworkStream> _hosts = new();
    private readonly CancellationTokenSource _cts = new();

    public WidgetStandIn(uint serialNumber, byte hardwareVersion, ushort firmwareVersion)
    {
        SerialNumber = serialNumber;
        HardwareVersion = hardwareVersion;
        FirmwareVersion = firmwareVersion;
    }

    public uint SerialNumber { get; }
    public byte HardwareVersion { get; }
    public ushort FirmwareVersion { get; }
    public byte BreakTime { get; private set; } = 9;
    public byte MabTime { get; private set; } = 1;
    public byte RefreshRate { get; private set; } = 40;
    public bool SendOnChangeOnly { get; private set; }
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>The data of the last label-6 frame (start code then channels).</summary>
    public byte[] LastDmx { get; private set; } = [];
    public int DmxFrameCount { get; private set; }

    /// <summary>The DinPixie parameter block last written with message 0x0F.</summary>
    public byte[] PixieParameters { get; private set; } = [];

    /// <summary>The standalone-show memory (erased bytes read 0xFF).</summary>
    public byte[] ShowMemory { get; } = Enumerable.Repeat((byte)0xFF, 64 * 1024).ToArray();

    /// <summary>Every frame the host sent, as (label, data).</summary>
    public List<(byte Label, byte[] Data)> Received { get; } = new();

    public event Action<byte, byte[]>? FrameReceived;

    public void Start(int port = 0)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = AcceptLoopAsync(_cts.Token);
    }

    private async Task AcceptLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(token);
            }
            catch (Exception) when (token.IsCancellationRequested)
            {
                return;
            }

            client.NoDelay = true;
            _ = ServeAsync(client, token);
        }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken token)
    {
        using var _ = client;
        var stream = client.GetStream();
        lock (_gate) _hosts.Add(stream);
        var pending = new List<byte>();
        var buffer = new byte[4096];
        try
        {
            int n;
            while ((n = await stream.ReadAsync(buffer, token)) > 0)
            {
                pending.AddRange(buffer.AsSpan(0, n).ToArray());
                while (TryTakeFrame(pending, out var label, out var data))
                    Handle(stream, label, data);
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException)
        {
        }
        finally
        {
            lock (_gate) _hosts.Remove(stream);
        }
    }

    /// <summary>Cuts the first whole frame out of the stream; bytes before a start code are skipped.</summary>
    private static bool TryTakeFrame(List<byte> pending, out byte label, out byte[] data)
    {
        label = 0;
        data = [];
        var start = pending.IndexOf(StartCode);
        if (start < 0)
        {
            pending.Clear();
            return false;
        }

        if (start > 0) pending.RemoveRange(0, start);
        if (pending.Count < 5) return false;
        var length = pending[2] | pending[3] << 8;
        if (pending.Count < 5 + length) return false;
        if (pending[4 + length] != EndCode)
        {
            // Not a frame after all: drop this start code and look for the next one.
            pending.RemoveAt(0);
            return TryTakeFrame(pending, out label, out data);
        }

        label = pending[1];
        data = pending.GetRange(4, length).ToArray();
        pending.RemoveRange(0, 5 + length);
        return true;
    }

    private void Handle(NetworkStream host, byte label, byte[] data)
    {
        lock (_gate) Received.Add((label, data));
        switch (label)
        {
            case GetParamsLabel:
                Send(host, GetParamsLabel, [(byte)FirmwareVersion, (byte)(FirmwareVersion >> 8), BreakTime, MabTime, RefreshRate]);
                break;
            case SetParamsLabel when data.Length >= 5:
                // Two bytes of user configuration size come first, then break, MAB and rate.
                BreakTime = data[2];
                MabTime = data[3];
                RefreshRate = data[4];
                break;
            case SendDmxLabel:
                LastDmx = data;
                DmxFrameCount++;
                break;
            case ReceiveOnChangeLabel when data.Length >= 1:
                SendOnChangeOnly = data[0] != 0;
                break;
            case SerialNumberLabel:
                Send(host, SerialNumberLabel, BitConverter.GetBytes(SerialNumber));
                break;
            case HardwareVersionLabel:
                Send(host, HardwareVersionLabel, [HardwareVersion]);
                break;
            case PixieSetParamsMessage:
                PixieParameters = data;
                break;
            case ShowControlLabel when data.Length >= 5 && data[0] == (byte)'E' && data[1] == (byte)'R' && data[2] == (byte)'B':
                Array.Fill(ShowMemory, (byte)0xFF, BitConverter.ToUInt16(data, 3) * ShowBlockSize, ShowBlockSize);
                break;
            case ShowControlLabel when data.Length >= 7 && data[0] == (byte)'W' && data[1] == (byte)'R' && data[2] == (byte)'B':
                data.AsSpan(7).CopyTo(ShowMemory.AsSpan(BitConverter.ToInt32(data, 3)));
                break;
            case ShowQueryLabel:
                Send(host, ShowQueryLabel, [.. BitConverter.GetBytes((uint)ShowMemory.Length), 0]);
                break;
            case ShowReadLabel when data.Length >= 6:
                var position = BitConverter.ToInt32(data, 0);
                var length = Math.Min(BitConverter.ToUInt16(data, 4), ShowMemory.Length - position);
                Send(host, ShowReadLabel, [.. BitConverter.GetBytes(position), .. ShowMemory.AsSpan(position, length)]);
                break;
            case PixieGetParamsMessage:
                Send(host, PixieGetParamsMessage, [(byte)FirmwareVersion, (byte)(FirmwareVersion >> 8), 0, 0, 0, .. PixieParameters]);
                break;
        }

        FrameReceived?.Invoke(label, data);
    }

    /// <summary>Reports DMX arriving at the widget's input: a label-5 frame (status 0, start code 0, channels) to every host.</summary>
    public void ReceiveDmx(byte[] channels)
    {
        var data = new byte[channels.Length + 2];
        channels.CopyTo(data, 2);
        NetworkStream[] hosts;
        lock (_gate) hosts = _hosts.ToArray();
        foreach (var host in hosts) Send(host, ReceivedDmxLabel, data);
    }

    public static byte[] Frame(byte label, byte[] data)
    {
        var frame = new byte[data.Length + 5];
        frame[0] = StartCode;
        frame[1] = label;
        frame[2] = (byte)data.Length;
        frame[3] = (byte)(data.Length >> 8);
        data.CopyTo(frame, 4);
        frame[^1] = EndCode;
        return frame;
    }

    private static void Send(NetworkStream host, byte label, byte[] data)
    {
        try
        {
            host.Write(Frame(label, data));
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _listener.Stop();
    }
}
