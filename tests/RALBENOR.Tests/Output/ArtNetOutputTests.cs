using System.Collections.Immutable;
using System.Net;
using System.Net.Sockets;
using RALBENOR.Data;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Merge;
using RALBENOR.Output.Adapters;
using RALBENOR.Output.ArtNetReceive;
using RALBENOR.Output.ArtNetScan;
using RALBENOR.Output.ArtNetSend;
using RALBENOR.Output.Network;
using Xunit;

namespace RALBENOR.Tests.Output;

/// <summary>Art-Net DMX sent by the program's adapter to a node listening on 127.0.0.1:6454.</summary>
[Collection(ArtNetPortCollection.Name)]
public sealed class ArtNetOutputTests : IDisposable
{
    private readonly Socket _node = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

    public ArtNetOutputTests()
    {
        // ReuseAddress lets the bind go through even if the port was held by a socket closed a
        // moment before.
        _node.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _node.Bind(new IPEndPoint(IPAddress.Loopback, 6454));
        // A two-second timeout makes a missing packet fail the test with a SocketException instead
        // of hanging it.
        _node.ReceiveTimeout = 2000;
    }

    public void Dispose() => _node.Dispose();

    internal static OutputSnapshot Frame(int universes, params (int Universe, int Channel, byte Value)[] values)
    {
        var buffer = new byte[universes * 512];
        // Channel c of universe u sits at u*512+c, e.g. (1, 511, 22) writes index 1023.
        foreach (var (u, c, v) in values) buffer[u * 512 + c] = v;
        return new OutputSnapshot(0, 1, buffer, universes);
    }

    internal static DeviceRouteEntry Route(ushort ralbenorUniverse, ushort outputUniverse) =>
        new() { RalbenorUniverseNumber = ralbenorUniverse, OutputUniverseNumber = outputUniverse, Method = OutputMethod.ARTNET_UNICAST };

    private (ushort Universe, byte[] Dmx) ReceiveArtDmx()
    {
        var buffer = new byte[1500];
        EndPoint from = new IPEndPoint(IPAddress.Any, 0);
        var n = _node.ReceiveFrom(buffer, ref from);
        Assert.True(ArtNetPacketRef.TryParse(buffer.AsSpan(0, n), (IPEndPoint)from, out var packet));
        Assert.Equal(ArtNetOpCodeFlags.Dmx, packet.OpCode);
        return (packet.Universe, packet.DmxData.ToArray());
    }

    [Fact]
    public async Task Adapter_SendsOneArtDmxPerRoute_WithArtNetHeader()
    {
        using var adapter = new ArtNetOutputAdapter(IPAddress.Loopback);
        adapter.Open();

        // Route(1, 7) sends the frame's universe at index 0 as universe 7 and Route(2, 300) sends
        // index 1 as 300, so program universe numbers count from 1.
        await adapter.SendFrameAsync(Frame(2, (0, 0, 11), (1, 511, 22)), [Route(1, 7), Route(2, 300)], CancellationToken.None);

        var first = ReceiveArtDmx();
        var second = ReceiveArtDmx();
        Assert.Equal(7, first.Universe);
        Assert.Equal(512, first.Dmx.Length);
        Assert.Equal(11, first.Dmx[0]);
        Assert.Equal(300, second.Universe);
        Assert.Equal(22, second.Dmx[511]);
    }

    [Fact]
    public async Task ClosedAdapter_SendsNothing()
    {
        using var adapter = new ArtNetOutputAdapter(IPAddress.Loopback);
        adapter.Open();
        adapter.Close();

        Assert.False(adapter.IsConnected);
        await adapter.SendFrameAsync(Frame(1, (0, 0, 1)), [Route(1, 1)], CancellationToken.None);

        // The wait is shortened because nothing should arrive; the timeout surfacing as a
        // SocketException is the passing outcome.
        _node.ReceiveTimeout = 300;
        Assert.Throws<SocketException>(() => ReceiveArtDmx());
    }

    [Fact]
    public void Scan_WithScanAddressOnLoopback_PollsOnlyThere()
    {
        // Set before the services are made, the variable points the poll at loopback; the last
        // assert checks that the broadcast address follows it.
        Environment.SetEnvironmentVariable("RALBENOR_SCAN_ADDRESS", "127.0.0.1");
        using var receiver = new ArtNetReceiver();
        using var sender = new ArtNetSender();
        using var scan = new ArtNetScanService(receiver, sender);

        scan.SendArtPoll();

        var buffer = new byte[1500];
        EndPoint from = new IPEndPoint(IPAddress.Any, 0);
        var n = _node.ReceiveFrom(buffer, ref from);
        Assert.True(ArtNetPacketRef.TryParse(buffer.AsSpan(0, n), (IPEndPoint)from, out var packet));
        Assert.Equal(ArtNetOpCodeFlags.Poll, packet.OpCode);
        Assert.Equal(IPAddress.Loopback, NetworkConstants.BroadcastAddress);
    }
}
