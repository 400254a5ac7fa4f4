// Stand-in for the RALBENOR VST3/AU plug-in: speaks the plug-in's side of the link (hello,
// welcome, snapshot, value ticks, time info, ping) over the app's Unix domain socket, using the
// app's own SessionChannel in the client role.
using RalbenorVstIpc;
using RALBENOR.VstPlugin.Ipc;

namespace VstPluginPeer;

public sealed class PluginPeer : IAsyncDisposable
{
    private readonly UnixSocketClientTransport _transport = new();
    private readonly SessionChannel _session;
    private readonly TaskCompletionSource<string> _welcome = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<PeerSnapshot> _snapshot = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<(RejectReason Reason, string Detail)> _reject = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<ulong> _pong = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly List<(ushort FaderId, byte Value)> _valuesIn = new();

    public PluginPeer()
    {
        _session = new SessionChannel(_transport, Role.Client);
        _session.OnWelcomeReceived = w => _welcome.TrySetResult(w.SessionId ?? "");
        _session.OnRejectReceived = r => _reject.TrySetResult((r.Reason, r.Detail ?? ""));
        _session.OnSnapshotReceived = s => _snapshot.TrySetResult(PeerSnapshot.From(s));
        _session.OnPongReceived = n => _pong.TrySetResult(n);
        _session.OnValueTickReceived = t =>
        {
            lock (_valuesIn)
                for (int i = 0; i < t.UpdatesLength; i++)
                    _valuesIn.Add((t.Updates(i)!.Value.Id, t.Updates(i)!.Value.Value));
        };
    }

    public Task<string> Welcome => _welcome.Task;
    public Task<PeerSnapshot> Snapshot => _snapshot.Task;
    public Task<(RejectReason Reason, string Detail)> Rejected => _reject.Task;
    public Task<ulong> Pong => _pong.Task;

    /// <summary>Fader values the app sent to the plug-in so far.</summary>
    public IReadOnlyList<(ushort FaderId, byte Value)> ValuesIn { get { lock (_valuesIn) return _valuesIn.ToArray(); } }

    /// <summary>Connects and introduces itself, as the plug-in does when the DAW loads it.</summary>
    public async Task ConnectAsync(string socketPath, string pluginSourceId = "", CancellationToken ct = default)
    {
        await _transport.ConnectAsync(socketPath, ct);
        await _session.SendHelloAsync("", 0, new[] { "ops-log" }, pluginSourceId);
    }

    /// <summary>Fader moves made in the plug-in (or by DAW automation with <see cref="SourceTag.Daw"/>).</summary>
    public Task SendValuesAsync(IReadOnlyList<(ushort FaderIndex, byte Value)> values, SourceTag source = SourceTag.Vst, ulong tick = 0) =>
        _session.SendValueTickAsync(values.Select(v => (v.FaderIndex, v.Value, source)).ToList(), tick);

    public Task SendTimeInfoAsync(double bpm, double ppq, double bar) => _session.SendTimeInfoAsync(bpm, ppq, bar);

    public Task SendProgramChangeAsync(byte program, byte bank) => _session.SendProgramChangeAsync(program, bank, SourceTag.Vst);

    public Task PingAsync(ulong nonce) => _session.SendPingAsync(nonce);

    public Task Disconnected => _transport.Completion;

    public ValueTask DisposeAsync() => _transport.DisposeAsync();
}

/// <summary>What the plug-in shows from the app's snapshot.</summary>
public sealed record PeerSnapshot(string ShowName, IReadOnlyList<string> Banks, IReadOnlyList<string> Programs,
    IReadOnlyList<(ushort Index, string Name, ushort VstId)> Faders, byte ActiveBank, byte ActiveProgram, int PaletteLength)
{
    public static PeerSnapshot From(SnapshotMsg s) => new(
        s.ShowName ?? "",
        Enumerable.Range(0, s.BanksLength).Select(i => s.Banks(i)!.Value.Name ?? "").ToArray(),
        Enumerable.Range(0, s.ProgramsLength).Select(i => s.Programs(i)!.Value.Name ?? "").ToArray(),
        Enumerable.Range(0, s.FaderDefsLength).Select(i => (s.FaderDefs(i)!.Value.Index, s.FaderDefs(i)!.Value.Name ?? "", s.FaderDefs(i)!.Value.VstId)).ToArray(),
        s.ActiveBank, s.ActiveProgram, s.PaletteLength);
}
