/*
 * Sends real UDP datagrams over loopback from a local client to the program's ArtNetReceiver and
 * checks what reaches DmxInputService, direct receiver subscriptions and serial-input widgets.
 * Each test instance gets its own started receiver and sending socket, both disposed afterward.
 * The receiver binds a fixed port, so the class runs in the collection that disables parallel
 * runs. Delivery is asynchronous, so assertions wait through Eventually before checking values.
 */
using System.Net;
using System.Net.Sockets;
using ArtNet.Packets;
using RALBENOR.Output.ArtNetReceive;
using RALBENOR.Output.DmxInput;
using Xunit;

namespace RALBENOR.Tests.Output;

/// <summary>Art-Net arriving on 127.0.0.1:6454 through the program's receiver.</summary>
[Collection(ArtNetPortCollection.Name)]
public sealed class ArtNetInputTests : IDisposable
{
    private readonly ArtNetReceiver _receiver = new();
    /// <summary>
    /// Port 0 lets the system pick a free local port for the sender.
    /// </summary>
    private readonly UdpClient _node = new(new IPEndPoint(IPAddress.Loopback, 0));

    /// <summary>
    /// xUnit makes a new instance for each test, so every test starts its own receiver.
    /// </summary>
    public ArtNetInputTests() => _receiver.Start();

    public void Dispose()
    {
        _node.Dispose();
        _receiver.Dispose();
    }

    private void SendToReceiver(byte[] datagram) => _node.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, 6454));

    internal static byte[] ArtDmx(short universe, params byte[] channels)
    {
        // The payload is always a full 512-channel frame: the given channels fill the start and
        // the rest stay 0. More than 512 channels would make CopyTo throw.
        var data = new byte[512];
        channels.CopyTo(data, 0);
        return new ArtNetDmxPacket { Universe = universe, DmxData = data }.ToArray();
    }

    private static async Task<bool> Eventually(Func<bool> condition)
    {
        // Polls every 20 ms for at most 100 tries, about two seconds, and returns the final check
        // so a late success still counts.
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(20);
        return condition();
    }

    [Fact]
    public async Task ArtDmx_LandsInUniverseSnapshot()
    {
        using var input = new DmxInputService(_receiver);
        // With IPAddress.Any as the mask every sender matches, including the loopback one.
        input.AddListeningInterface(IPAddress.Loopback, IPAddress.Any);

        SendToReceiver(ArtDmx(3, 10, 20, 30));

        // Channels are zero-based, so the third byte sent, 30, is channel 2.
        Assert.True(await Eventually(() => input.GetValue(3, 2) == 30));
        Assert.Equal(10, input.GetValue(3, 0));
        Assert.True(input.IsReceiving(3));
        Assert.Contains((ushort)3, input.SnapshotStore.KnownUniverses);
        // Universe 4 was never sent, so it reads 0.
        Assert.Equal(0, input.GetValue(4, 0));
    }

    [Fact]
    public async Task ChannelSubscriberAddedLater_GetsTheValueTheChannelHolds()
    {
        // The remote page's row subscribes at once, the automation wiring 50 ms later: a knob
        // mapped while a sender holds its channel still follows it.
        using var input = new DmxInputService(_receiver);
        input.AddListeningInterface(IPAddress.Loopback, IPAddress.Any);
        byte first = 0, later = 0;
        using var row = input.Subscribe(3, 4, (_, v) => first = v);
        SendToReceiver(ArtDmx(3, 0, 0, 0, 0, 150));
        Assert.True(await Eventually(() => first == 150));

        // The second datagram repeats 150, so the channel value does not change, yet the later
        // subscriber still receives it.
        using var wiring = input.Subscribe(3, 4, (_, v) => later = v);
        SendToReceiver(ArtDmx(3, 0, 0, 0, 0, 150));
        Assert.True(await Eventually(() => later == 150));
    }

    [Fact]
    public async Task Receiver_DropsDatagramsWithoutArtNetId_AndHonoursSubnetFilter()
    {
        var seen = new List<ushort>();
        // Subscribes straight to the receiver with no universe filter, so it sees every ArtDmx the
        // receiver accepts, whatever the service's interface filter.
        using var all = _receiver.Subscribe(ArtNetOpCodeFlags.Dmx, null, (in ArtNetPacketRef p) => { lock (seen) seen.Add(p.Universe); });
        using var input = new DmxInputService(_receiver);
        // Only senders in 10.0.0.0/8 are taken: loopback traffic must not reach the snapshots.
        input.AddListeningInterface(IPAddress.Parse("10.0.0.1"), IPAddress.Parse("255.0.0.0"));

        var bogus = ArtDmx(1, 99);
        // Overwriting the first byte breaks the Art-Net ID at the start of the packet, so the
        // receiver must drop it.
        bogus[0] = (byte)'X';
        SendToReceiver(bogus);
        SendToReceiver(ArtDmx(2, 55));

        // Waiting for universe 2, sent after the bogus packet, gives universe 1 time to arrive had
        // it been accepted.
        Assert.True(await Eventually(() => { lock (seen) return seen.Contains(2); }));
        lock (seen) Assert.DoesNotContain((ushort)1, seen);
        // Universe 2 reached the receiver but not the snapshots, because the loopback sender lies
        // outside the configured subnet.
        Assert.Equal(0, input.GetValue(2, 0));
    }

    [Fact]
    public async Task SerialInputRemoved_CancelsTheWidgetsChangeReportRequests()
    {
        using var input = new DmxInputService(_receiver);
        var widget = System.Reflection.DispatchProxy.Create<RALBENOR.Output.ProManaged.IDmxUsbDevice, ChangeRequestRecorder>();
        // DispatchProxy.Create returns the proxy instance itself, so casting through object
        // reaches the recorder's counters.
        var recorder = (ChangeRequestRecorder)(object)widget;
        input.AddSerialInput(new RALBENOR.Output.OutputDevices.DmxUniverseReceiver(widget));
        // Adding the input issues a receive-on-change request asynchronously; its token appearing
        // shows that the request was made.
        Assert.True(await Eventually(() => recorder.LastToken is not null));

        // Removing the input clears the receiver's listener and then disposes it.
        input.RemoveSerialInput();

        Assert.True(recorder.LastToken!.Value.IsCancellationRequested);
    }

    [Fact]
    public async Task SerialInput_KeepsRequestingChangeReports_AfterARequestFails()
    {
        using var input = new DmxInputService(_receiver);
        var widget = System.Reflection.DispatchProxy.Create<RALBENOR.Output.ProManaged.IDmxUsbDevice, ChangeRequestRecorder>();
        var recorder = (ChangeRequestRecorder)(object)widget;
        // Only the first request fails, so reaching two requests shows the input asks again after
        // an IOException.
        recorder.FailFirst = true;
        input.AddSerialInput(new RALBENOR.Output.OutputDevices.DmxUniverseReceiver(widget));

        Assert.True(await Eventually(() => recorder.Requests >= 2));
    }

    /// <summary>A USB widget that keeps the token of its last receive-on-change request.</summary>
    public class ChangeRequestRecorder : System.Reflection.DispatchProxy
    {
        public CancellationToken? LastToken { get; private set; }
        public int Requests { get; private set; }
        public bool FailFirst { get; set; }

        protected override object? Invoke(System.Reflection.MethodInfo? targetMethod, object?[]? args)
        {
            if (targetMethod!.Name == nameof(RALBENOR.Output.ProManaged.IDmxUsbDevice.SetReceiveDmxOnChangeAsync))
            {
                // The token is the request's second argument, kept so a test can check whether it
                // was cancelled.
                LastToken = (CancellationToken)args![1]!;
                // Requests counts every request, and the post-increment means only the first one
                // can fail, and only when FailFirst is set.
                if (Requests++ == 0 && FailFirst) return Task.FromException(new IOException("widget busy"));
            }
            // Other plain Task members complete at once; value types get defaults, and everything
            // else, including generic Task results, gets null.
            if (targetMethod.ReturnType == typeof(Task)) return Task.CompletedTask;
            return targetMethod.ReturnType.IsValueType && targetMethod.ReturnType != typeof(void)
                ? Activator.CreateInstance(targetMethod.ReturnType)
                : null;
        }
    }

    [Fact]
    public async Task DisposedSubscription_GetsNoMorePackets()
    {
        var count = 0;
        var sub = _receiver.Subscribe(ArtNetOpCodeFlags.Dmx, null, (in ArtNetPacketRef _) => Interlocked.Increment(ref count));
        // With no channels given, the datagram carries 512 zeros; a count of 1 proves the
        // subscription is live.
        SendToReceiver(ArtDmx(1));
        Assert.True(await Eventually(() => Volatile.Read(ref count) == 1));

        sub.Dispose();
        var marker = 0;
        // The probe's packet arriving shows a datagram was delivered after Dispose, so count
        // staying at 1 means the disposed handler was not called.
        using var probe = _receiver.Subscribe(ArtNetOpCodeFlags.Dmx, null, (in ArtNetPacketRef _) => Interlocked.Increment(ref marker));
        SendToReceiver(ArtDmx(1));
        Assert.True(await Eventually(() => Volatile.Read(ref marker) == 1));
        Assert.Equal(1, Volatile.Read(ref count));
    }
}

/// <summary>
/// Every class that binds the receiver's fixed port joins this collection by Name, so none of them
/// run at once.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class ArtNetPortCollection
{
    public const string Name = "Art-Net port 6454";
}
