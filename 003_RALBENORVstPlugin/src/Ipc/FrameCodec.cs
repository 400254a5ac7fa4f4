using System;
using System.Buffers.Binary;
using System.Collections.Generic;


namespace RALBENOR.VstPlugin.Ipc;


/// <summary>[u32 LE length][payload]; max frame 16 MiB;
/// a frame >16 MiB is a fatal protocol error. Pure over bytes — no I/O.</summary>
public sealed class FrameCodec
{
	/// <summary>
	/// 16 MiB = 16 * 1024 * 1024 = 16777216 bytes of payload, excluding the 4-byte header.
	/// </summary>
	public const int MaxFrameBytes = 16 * 1024 * 1024;

	public event Action<ReadOnlyMemory<byte>>? FrameReceived;
	public event Action? ProtocolErrored;   // fatal: caller drops the connection

	private readonly List<byte> _buffer = new(4096);
	private bool _errored;

	public static byte[] Encode(ReadOnlySpan<byte> payload)
	{
		var frame = new byte[4 + payload.Length];
		BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(0, 4), (uint)payload.Length);
		payload.CopyTo(frame.AsSpan(4));
		return frame;
	}

	public void Push(ReadOnlyMemory<byte> bytes)
	{
		// After a protocol error all further input is ignored; the stream position is unknowable
		// without a valid length.
		if (_errored) return;
		_buffer.AddRange(bytes.ToArray());
		Span<byte> header = stackalloc byte[4];
		while (_buffer.Count >= 4)
		{
			// Peek the length without consuming on partial input.
			for (int i = 0; i < 4; i++) header[i] = _buffer[i];
			uint len = BinaryPrimitives.ReadUInt32LittleEndian(header);
			// Checked before waiting for the payload, so an oversize length errors immediately
			// instead of buffering up to 4 GiB.
			if (len > MaxFrameBytes)
			{
				_errored = true;       // fatal: do NOT resync
				ProtocolErrored?.Invoke();
				return;
			}
			// The cast is safe since len is at most MaxFrameBytes, so 4 + len cannot overflow int.
			if (_buffer.Count < 4 + (int)len) return; // partial — wait for more bytes
			var payload = new byte[len];
			_buffer.CopyTo(4, payload, 0, (int)len);
			// Frame is raised before removal, so a handler that throws leaves the frame in the
			// buffer to be delivered again on the next Push.
			FrameReceived?.Invoke(payload);
			_buffer.RemoveRange(0, 4 + (int)len);
		}
	}
}
