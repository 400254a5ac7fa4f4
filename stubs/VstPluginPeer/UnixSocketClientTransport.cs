// Stand-in for the VST plug-in's side of the plug-in link: the client end of the Unix domain
// socket, framed the same way as the app's IpcTransport.
using System.Net.Sockets;
using RALBENOR.VstPlugin.Ipc;

namespace VstPluginPeer;

public sealed class UnixSocketClientTransport : ITransport
{
    private readonly CancellationTokenSource _cts = new();
    private FramedConnection? _connection;
    private Task? _run;

    public event Action<ReadOnlyMemory<byte>>? FrameReceived;
    public event Action<TransportState>? StateChanged;

    /// <summary>Connects to the app's socket and starts reading frames.</summary>
    public async Task ConnectAsync(string socketPath, CancellationToken ct = default)
    {
        StateChanged?.Invoke(TransportState.Connecting);
        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        await socket.ConnectAsync(new UnixDomainSocketEndPoint(socketPath), ct);
        var stream = new NetworkStream(socket, ownsSocket: true);
        _connection = new FramedConnection(stream, f => FrameReceived?.Invoke(f), () => _cts.Cancel());
        StateChanged?.Invoke(TransportState.Connected);
        _run = RunAsync(stream);
    }

    private async Task RunAsync(NetworkStream stream)
    {
        try { await _connection!.RunAsync(_cts.Token); }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or SocketException) { }
        finally
        {
            await stream.DisposeAsync();
            StateChanged?.Invoke(TransportState.Disconnected);
        }
    }

    /// <summary>Completes when the app closes the connection.</summary>
    public Task Completion => _run ?? Task.CompletedTask;

    public ValueTask SendAsync(ReadOnlyMemory<byte> frame, CancellationToken ct = default)
    {
        _connection?.TryEnqueue(frame.Span);
        return ValueTask.CompletedTask;
    }

    public async ValueTask StopAsync()
    {
        _cts.Cancel();
        if (_run is not null) await _run;
    }

    public async ValueTask DisposeAsync() => await StopAsync();
}
