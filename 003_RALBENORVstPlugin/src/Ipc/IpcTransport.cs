using System.Net.Sockets;
using Serilog;

namespace RALBENOR.VstPlugin.Ipc;

/// <summary>
/// Server side of the plugin link: listens on a Unix domain socket and serves one plugin at a
/// time over a <see cref="FramedConnection"/>. A plugin that connects while another holds the
/// link is sent <see cref="WaitingNotice"/> (a complete frame) and closed.
/// </summary>
public sealed class IpcTransport : ITransport
{
    private readonly object _gate = new();
    private Socket? _listener;
    private Socket? _client;
    private FramedConnection? _connection;
    private CancellationTokenSource? _cts;
    private string? _path;

    public event Action<ReadOnlyMemory<byte>>? FrameReceived;
    public event Action<TransportState>? StateChanged;

    /// <summary>Frame payload sent to a second plugin before it is closed; null sends nothing.</summary>
    public byte[]? WaitingNotice { get; set; }

    public TransportState State { get; private set; } = TransportState.Idle;

    /// <summary>
    /// Binds and listens synchronously (so a path that cannot be opened throws here), then
    /// returns the accept loop, which runs until <paramref name="ct"/> or <see cref="StopAsync"/>.
    /// </summary>
    public Task StartServerAsync(string path, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        string? dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // A socket file left by a crashed run would make the bind fail.
        if (File.Exists(path)) File.Delete(path);

        var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try
        {
            listener.Bind(new UnixDomainSocketEndPoint(path));
            listener.Listen(4);
        }
        catch
        {
            listener.Dispose();
            throw;
        }

        _listener = listener;
        _path = path;
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        SetState(TransportState.Connecting);
        return AcceptLoopAsync(listener, _cts.Token);
    }

    private async Task AcceptLoopAsync(Socket listener, CancellationToken ct)
    {
        var sessions = new List<Task>();
        while (!ct.IsCancellationRequested)
        {
            Socket accepted;
            try
            {
                accepted = await listener.AcceptAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                break;
            }

            bool busy;
            lock (_gate)
            {
                // A session whose socket is already closed is only finishing its teardown.
                busy = _client is { Connected: true };
                if (!busy) _client = accepted;
            }

            if (busy)
            {
                await RefuseAsync(accepted).ConfigureAwait(false);
                continue;
            }

            sessions.RemoveAll(t => t.IsCompleted);
            sessions.Add(RunSessionAsync(accepted, ct));
        }

        try { await Task.WhenAll(sessions).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
    }

    private async Task RefuseAsync(Socket socket)
    {
        try
        {
            if (WaitingNotice is { } notice)
            {
                await socket.SendAsync(FrameCodec.Encode(notice), SocketFlags.None).ConfigureAwait(false);
            }
            socket.Shutdown(SocketShutdown.Both);
        }
        catch (SocketException ex)
        {
            Log.Debug(ex, "IpcTransport: refusing a second plugin failed");
        }
        finally
        {
            socket.Dispose();
        }
    }

    private async Task RunSessionAsync(Socket socket, CancellationToken ct)
    {
        using var sessionCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        await using var stream = new NetworkStream(socket, ownsSocket: true);
        var connection = new FramedConnection(stream,
            frame => FrameReceived?.Invoke(frame),
            () =>
            {
                // An oversized frame leaves the stream position unknowable: drop the plugin.
                Log.Warning("IpcTransport: protocol error, dropping the plugin");
                sessionCts.Cancel();
            });
        lock (_gate) _connection = connection;
        SetState(TransportState.Connected);
        try
        {
            await connection.RunAsync(sessionCts.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or SocketException or ObjectDisposedException)
        {
            Log.Debug(ex, "IpcTransport: plugin session ended");
        }
        finally
        {
            bool current;
            lock (_gate)
            {
                // A plugin that connected while this session was tearing down already owns the link.
                current = ReferenceEquals(_client, socket);
                if (current)
                {
                    _connection = null;
                    _client = null;
                }
            }
            if (current) SetState(TransportState.Disconnected);
        }
    }

    public ValueTask SendAsync(ReadOnlyMemory<byte> frame, CancellationToken ct = default)
    {
        FramedConnection? connection;
        lock (_gate) connection = _connection;
        // With no plugin connected there is nobody to tell; the frame is dropped.
        connection?.TryEnqueue(frame.Span);
        return ValueTask.CompletedTask;
    }

    public ValueTask StopAsync()
    {
        _cts?.Cancel();
        Socket? client;
        lock (_gate) client = _client;
        try { client?.Shutdown(SocketShutdown.Both); } catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { }
        _listener?.Dispose();
        _listener = null;
        if (_path is not null && File.Exists(_path))
        {
            try { File.Delete(_path); } catch (IOException) { }
        }
        SetState(TransportState.Idle);
        return ValueTask.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        _cts?.Dispose();
    }

    private void SetState(TransportState state)
    {
        if (State == state) return;
        State = state;
        StateChanged?.Invoke(state);
    }
}
