using System;
using System.IO;
using System.IO.Pipelines;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Serilog;


namespace RALBENOR.VstPlugin.Ipc;


/// <summary>
/// One framed duplex connection. Complete frames are delivered FIFO to
/// the frame callback (ReadLoop thread); Enqueue never blocks.
/// Write-path failures are caught and contained here.
/// </summary>
public sealed class FramedConnection
{
	private readonly Stream _stream;
	private readonly FrameCodec _codec = new();
	/// <summary>
	/// Unbounded so TryEnqueue never blocks or fails while the writer is alive; it returns false
	/// only after the outbox is completed.
	/// </summary>
	private readonly Channel<byte[]> _outbox =
		Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });

	public FramedConnection(Stream stream, Action<ReadOnlyMemory<byte>> onFrame,
		Action onProtocolError)
	{
		_stream = stream ?? throw new ArgumentNullException(nameof(stream));
		_codec.FrameReceived += f => onFrame(f);
		_codec.ProtocolErrored += onProtocolError;
	}

	/// <summary>Any thread; never blocks.</summary>
	public bool TryEnqueue(ReadOnlySpan<byte> frame) =>
		_outbox.Writer.TryWrite(FrameCodec.Encode(frame));

	/// <summary>Runs reader + writer until cancellation or EOF.</summary>
	public async Task RunAsync(CancellationToken ct)
	{
		using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
		var writer = WriteLoopAsync(linked.Token);
		try
		{
			await ReadLoopAsync(linked.Token).ConfigureAwait(false);
		}
		finally
		{
			// Completing the outbox makes later TryEnqueue calls return false instead of queueing
			// frames nobody will write.
			_outbox.Writer.TryComplete();
			// Cancels the writer even if frames remain queued; unsent frames are discarded on
			// teardown.
			linked.Cancel();
			try { await writer.ConfigureAwait(false); }
			catch (OperationCanceledException) { }
		}
	}

	private async Task ReadLoopAsync(CancellationToken ct)
	{
		var pipe = PipeReader.Create(_stream);
		try
		{
			while (!ct.IsCancellationRequested)
			{
				ReadResult res = await pipe.ReadAsync(ct).ConfigureAwait(false);
				// Every segment is handed to the codec, which keeps its own partial-frame buffer,
				// so the whole buffer can be consumed at once.
				foreach (var segment in res.Buffer)
					_codec.Push(segment);
				pipe.AdvanceTo(res.Buffer.End);
				if (res.IsCompleted) break; // peer closed
			}
		}
		finally { await pipe.CompleteAsync().ConfigureAwait(false); }
	}

	private async Task WriteLoopAsync(CancellationToken ct)
	{
		// Any error (broken pipe, peer gone) is contained here, on the WriteLoop
		// thread, and never propagates out of RunAsync.
		try
		{
			// Frames are already length-prefixed by Encode; the stream sees them in enqueue order
			// from this single reader.
			await foreach (var frame in _outbox.Reader.ReadAllAsync(ct).ConfigureAwait(false))
				await _stream.WriteAsync(frame, ct).ConfigureAwait(false);
		}
		catch (Exception ex) when (
			ex is IOException || ex is ObjectDisposedException
			|| ex is System.Net.Sockets.SocketException)
		{
			Log.Debug(ex, "FramedConnection: write ended — connection closed");
			// Do NOT complete RunAsync: the read loop keeps running until the
			// peer actually closes, then `finally` tears it down.
		}
	}
}
