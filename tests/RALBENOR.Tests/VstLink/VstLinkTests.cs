/*
 * Runs the app's server side of the plug-in link against a peer client over a Unix domain socket
 * in a temporary folder created for each test. InitializeAsync wires a server SessionChannel over
 * one IpcTransport, sets the transport's notice to a reject frame, and attaches RalbenorSync to a
 * document seeded under its lock with a show name, one bank, two programs and one fader. It then
 * starts the server without awaiting it. Tests connect peers, or raw sockets, and await handshake
 * frames, inbound callbacks or rejects, each bounded to five seconds. DisposeAsync disposes the
 * transport so the server task can end, waits up to five seconds for that task, then deletes the
 * folder.
 */
using System.Net.Sockets;
using RalbenorVstIpc;
using RALBENOR.Merge;
using RALBENOR.Merge.Contributors;
using RALBENOR.VstPlugin.Ipc;
using VstPluginPeer;
using Xunit;

namespace RALBENOR.Tests.VstLink;

/// <summary>
/// The app's side of the plug-in link (IpcTransport, SessionChannel, RalbenorSync, RalbenorDocument)
/// against the plug-in stand-in in stubs/VstPluginPeer, over a Unix domain socket in a temp folder.
/// </summary>
public sealed class VstLinkTests : IAsyncLifetime
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ralbenor-vst-").FullName;
    private readonly IpcTransport _transport = new();
    private readonly RalbenorDocument _doc = new();
    private SessionChannel _session = null!;
    private RalbenorSync _sync = null!;
    private Task _server = Task.CompletedTask;
    private string SocketPath => Path.Combine(_dir, "link.sock");

    public Task InitializeAsync()
    {
        _session = new SessionChannel(_transport, Role.Server, 3, 3);
        // The second-plugin test expects exactly this reason and the "busy" detail to reach a peer
        // that connects while another holds the link.
        _transport.WaitingNotice = _session.BuildRejectFrame(RejectReason.AnotherPluginConnected, "busy");
        _sync = new RalbenorSync(_session, _doc, Role.Server);
        lock (_doc.Lock)
        {
            _doc.Structural.ShowName = "Club";
            _doc.Structural.Banks.Add(new RalbenorDocument.BankInfo { Index = 0, Name = "Bank A" });
            _doc.Structural.Programs.Add(new RalbenorDocument.ProgramInfo { Index = 0, Name = "Intro" });
            _doc.Structural.Programs.Add(new RalbenorDocument.ProgramInfo { Index = 1, Name = "Drop" });
            _doc.Structural.FaderDefs.Add(new RalbenorDocument.FaderDefInfo { Index = 0, Name = "Dimmer", VstId = 1, DmxAddress = 4 });
            _doc.Session.ActiveBank = 0;
            _doc.Session.ActiveProgram = 1;
        }
        // Not awaited here; the task is kept so DisposeAsync can wait for it after the transport
        // shuts down.
        _server = _transport.StartServerAsync(SocketPath, CancellationToken.None);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await _transport.DisposeAsync();
        await _server.WaitAsync(TimeSpan.FromSeconds(5));
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// Adapts the document to IVstDataSource for VstContributor: one snapshot per fader definition,
    /// with the value taken from FaderValues at the definition's index, HasVstValue set once a
    /// source other than Unknown is recorded, a 0 to 255 range, and the definition's DMX address.
    /// </summary>
    private sealed class DocumentVstSource(RalbenorDocument doc) : IVstDataSource
    {
        public bool HasActiveVstFaders => true;
        public bool IsVstConnected => true;
        public IEnumerable<VstFaderSnapshot> GetVstFaders() => doc.Structural.FaderDefs.Select(f => new VstFaderSnapshot
        {
            VstId = f.VstId,
            VstValue = doc.Values.FaderValues[f.Index],
            HasVstValue = doc.Values.FaderSources[f.Index] != SourceTag.Unknown,
            LowerBound = 0, UpperBound = 255, Minimum = 0, Maximum = 255,
            DmxAddress = f.DmxAddress,
        });
        public void OnTransitionBegin() { }
        public void OnTransitionEnd() { }
    }

    /// <summary>
    /// Bounds each awaited result to five seconds, so a frame that never arrives fails the test
    /// with a timeout instead of hanging it.
    /// </summary>
    private static async Task<T> Within<T>(Task<T> task) => await task.WaitAsync(TimeSpan.FromSeconds(5));

    [Fact]
    public async Task Plugin_GetsWelcomeAndSnapshot_ThenItsValuesReachTheMerge()
    {
        // Continuations run asynchronously, so the test's await does not resume inline on the
        // thread that delivers the callback.
        var valueIn = new TaskCompletionSource<(ushort, byte, SourceTag)>(TaskCreationOptions.RunContinuationsAsynchronously);
        _sync.OnFaderValueIn = (id, v, src) => valueIn.TrySetResult((id, v, src));
        string? hello = null;
        _sync.OnPluginHello = id => hello = id;

        await using var peer = new PluginPeer();
        await peer.ConnectAsync(SocketPath, "RalbenorVst.source-id");

        Assert.StartsWith("sess-", await Within(peer.Welcome));
        var snapshot = await Within(peer.Snapshot);
        Assert.Equal("RalbenorVst.source-id", hello);
        Assert.Equal("Club", snapshot.ShowName);
        Assert.Equal(new[] { "Bank A" }, snapshot.Banks);
        Assert.Equal(new[] { "Intro", "Drop" }, snapshot.Programs);
        Assert.Equal((ushort)0, snapshot.Faders[0].Index);
        Assert.Equal((byte)1, snapshot.ActiveProgram);
        Assert.Equal(Data.Models.State.FaderLookPalette.All.Length, snapshot.PaletteLength);

        await peer.SendValuesAsync(new[] { ((ushort)0, (byte)64) });
        // A value sent without an explicit source arrives tagged as Vst.
        Assert.Equal(((ushort)0, (byte)64, SourceTag.Vst), await Within(valueIn.Task));

        // Trace: fader index 0 now holds 64 with a Vst source, and its definition has DMX address
        // 4, so after one contributed frame the merged snapshot reads 64 at (0, 4).
        using var engine = new UnifiedMergeEngine(1);
        engine.BeginFrame();
        new VstContributor(new DocumentVstSource(_doc)).Contribute(engine, 1);
        engine.EndFrame();
        Assert.Equal(64, engine.GetSnapshot().GetValue(0, 4));

        await peer.PingAsync(42);
        Assert.Equal(42ul, await Within(peer.Pong));
    }

    [Fact]
    public async Task ValueTick_DropsOwnOriginEchoesAndOutOfRangeIds_PassesTimeAndProgramChanges()
    {
        var values = new List<ushort>();
        // The list is locked because callbacks arrive on the link's thread, not on the test's
        // thread.
        _sync.OnFaderValueIn = (id, _, _) => { lock (values) values.Add(id); };
        var time = new TaskCompletionSource<(double, double, double)>(TaskCreationOptions.RunContinuationsAsynchronously);
        _sync.OnTimeInfoIn = (bpm, ppq, bar) => time.TrySetResult((bpm, ppq, bar));
        var program = new TaskCompletionSource<(byte, byte)>(TaskCreationOptions.RunContinuationsAsynchronously);
        _sync.OnProgramChangeIn = (p, b, _) => program.TrySetResult((p, b));

        await using var peer = new PluginPeer();
        await peer.ConnectAsync(SocketPath);
        await Within(peer.Snapshot);
        // Of the four value sends, the App- and Osc2-tagged ids 1 and 2 are dropped, and id
        // MaxFaders lies outside the valid range; only id 3, tagged Daw, reaches the callback, and
        // the document records Daw as its source.
        await peer.SendValuesAsync(new[] { ((ushort)1, (byte)9) }, SourceTag.App);
        await peer.SendValuesAsync(new[] { ((ushort)2, (byte)9) }, SourceTag.Osc2);
        await peer.SendValuesAsync(new[] { ((ushort)RalbenorDocument.MaxFaders, (byte)9) }, SourceTag.Daw);
        await peer.SendValuesAsync(new[] { ((ushort)3, (byte)9) }, SourceTag.Daw);
        await peer.SendTimeInfoAsync(128, 4.5, 2);
        await peer.SendProgramChangeAsync(1, 0);

        Assert.Equal((128d, 4.5d, 2d), await Within(time.Task));
        Assert.Equal(((byte)1, (byte)0), await Within(program.Task));
        lock (values) Assert.Equal(new ushort[] { 3 }, values);
        Assert.Equal(SourceTag.Daw, _doc.Values.FaderSources[3]);
    }

    [Fact]
    public async Task Snapshots_SentWhileTheAppRebuildsTheShow_ReadTheStructureWhole()
    {
        // Snapshots as a plugin's hello sends them, on another thread, while the app rebuilds the
        // banks again and again.
        var snapshots = Task.Run(async () => { for (int i = 0; i < 300; i++) await _sync.SendSnapshotAsync(); });
        // The banks are rebuilt again and again, 200 per round, until all 300 snapshot sends have
        // finished; an exception from a snapshot that read the banks mid-rebuild would surface at
        // the await below.
        for (int round = 0; !snapshots.IsCompleted; round++)
        {
            await _sync.OnAppStateChangedAsync(doc =>
            {
                doc.Structural.Banks.Clear();
                for (int b = 0; b < 200; b++)
                    doc.Structural.Banks.Add(new RalbenorDocument.BankInfo { Index = (byte)b, Name = $"Bank {b} of round {round}" });
            });
        }
        await snapshots;
    }

    [Fact]
    public async Task SecondPlugin_IsRejected_WhileTheFirstHoldsTheLink()
    {
        await using var first = new PluginPeer();
        await first.ConnectAsync(SocketPath);
        await Within(first.Snapshot);

        await using var second = new PluginPeer();
        await second.ConnectAsync(SocketPath);
        var (reason, detail) = await Within(second.Rejected);
        Assert.Equal(RejectReason.AnotherPluginConnected, reason);
        Assert.Equal("busy", detail);
        // After the reject, the app also closes the second peer's connection.
        await second.Disconnected.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task PluginOfAnotherMajorVersion_IsRejected()
    {
        await using var transport = new UnixSocketClientTransport();
        // A bare client-role channel announcing protocol major 2; the server reports 2 through
        // OnVersionMismatch, and the client receives VersionIncompatible.
        var oldPlugin = new SessionChannel(transport, Role.Client, protoMajor: 2);
        var rejected = new TaskCompletionSource<RejectReason>(TaskCreationOptions.RunContinuationsAsynchronously);
        oldPlugin.OnRejectReceived = r => rejected.TrySetResult(r.Reason);
        var serverSawMismatch = new TaskCompletionSource<ushort>(TaskCreationOptions.RunContinuationsAsynchronously);
        _session.OnVersionMismatch = major => serverSawMismatch.TrySetResult(major);

        await transport.ConnectAsync(SocketPath);
        await oldPlugin.SendHelloAsync("", 0, Array.Empty<string>());

        Assert.Equal((ushort)2, await Within(serverSawMismatch.Task));
        Assert.Equal(RejectReason.VersionIncompatible, await Within(rejected.Task));
    }

    [Fact]
    public async Task OversizedFrame_DropsTheConnection_AndTheLinkAcceptsTheNextPlugin()
    {
        using (var raw = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified))
        {
            await raw.ConnectAsync(new UnixDomainSocketEndPoint(SocketPath));
            // Only these four bytes are sent; the app must treat them as an oversized frame and
            // close this connection, and a normal peer must still get a snapshot afterwards.
            await raw.SendAsync(new byte[] { 0xFF, 0xFF, 0xFF, 0x7F }, SocketFlags.None);
            var buffer = new byte[16];
            // The app closes its end: the read returns 0 bytes.
            Assert.Equal(0, await raw.ReceiveAsync(buffer, SocketFlags.None).WaitAsync(TimeSpan.FromSeconds(5)));
        }

        await using var peer = new PluginPeer();
        await peer.ConnectAsync(SocketPath);
        await Within(peer.Snapshot);
    }

    [Fact]
    public void StartServer_OnAPathThatCannotBeOpened_ThrowsAtOnce()
    {
        string blocker = Path.Combine(_dir, "file");
        File.WriteAllText(blocker, "");
        // The socket path's parent is a file, not a folder, so StartServerAsync throws
        // synchronously instead of through the returned task, which is discarded.
        Assert.ThrowsAny<IOException>(() => { _ = new IpcTransport().StartServerAsync(Path.Combine(blocker, "link.sock"), CancellationToken.None); });
    }
}
