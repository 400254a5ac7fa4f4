/*
 * Samples a GPU texture at a set of 2D LED positions and returns three 16-bit channels per LED.
 * Each Sample call first drains finished readbacks from a FIFO of in-flight tickets and repacks
 * the newest completed result into a reusable return buffer. It then uploads the positions,
 * dispatches the compute shader and queues a new readback. Results therefore lag their dispatch by
 * one or more calls, and calls return empty spans until a readback completes.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using RALBENOR.Rendering.Rhi;

namespace RALBENOR.Rendering.LedMapping;

/// <summary>
/// Per-pixel LED color sampler for a full <see cref="IRhi"/> backend. Dispatches
/// a compute shader that reads the canvas texture at each LED position via
/// hardware-filtered point sampling and writes 16-bit RGB channels directly to a GPU storage
/// buffer. Readback is asynchronous: the current call reads the previous
/// dispatch's buffer (if complete) while encoding a new dispatch, giving full
/// CPU/GPU overlap with at most a few LED-frames of latency.
/// </summary>
public sealed class CanvasTextureLedSampler : ILedSampler, IDisposable
{
    /// <summary>Maximum number of LEDs dispatched in a single compute dispatch.</summary>
    public const int MaxLedsPerDispatch = 16 * 4 * 65535; // 4,194,240

	/// <summary>
	/// A 16×4 group is 64 threads, the same 64 used to round the group count in Sample.
	/// </summary>
	private const int localSizeX = 16;
	private const int localSizeY = 4;
	private const int shaderPaddingU16 = 8;
	private const int alignmentU16s = 8;
	/// <summary>
	/// Caps in-flight readbacks; at this depth Sample skips new dispatches until the oldest
	/// completes.
	/// </summary>
	private const int maxPendingReadbacks = 3;

	private readonly IRhi _rhi;
	private readonly ComputePipelineHandle _computePipeline;
	private readonly ShaderHandle _computeShader;
	private readonly SamplerHandle _sampler;
	private BufferHandle _outputBuffer;

	private int _currentOutputCapacity;
	private BufferHandle _positionsBuffer;

	private int _currentPositionsCapacity;

	/// <summary>
	/// Holds three ushorts per LED from the latest completed readback; spans returned by Sample
	/// point into it and are overwritten or replaced by later calls.
	/// </summary>
	private ushort[] _returnBuffer;
	private byte[] _readbackBuffer;

	private readonly byte[] _constantsStaging;
	private bool _loggedCountCapOverflow;

	/// <summary>
	/// FIFO of readback tickets with the byte count each will deliver, eight bytes per LED.
	/// </summary>
	private readonly Queue<(ReadbackTicket, int)> _pending;
	private const int maxPendingDispatches = maxPendingReadbacks;
	/// <summary>
	/// LED count of the results now in _returnBuffer; zero until the first readback completes.
	/// </summary>
	private int _currentLedCount;
	private bool _disposed;

    public CanvasTextureLedSampler(
		IRhi rhi
	)
    {
		_pending = new Queue<(ReadbackTicket, int)>();
		_returnBuffer = [];
		_readbackBuffer = [];
		_constantsStaging = new byte[16];
		_rhi = rhi ?? throw new ArgumentNullException(nameof(rhi));
		_computeShader = ShaderLoader.Load(_rhi, ShaderStage.Compute, "ComputeShaders.LedSamplerCompute_cs");

		_computePipeline = _rhi.CreateComputePipeline(new ComputePipelineDesc(_computeShader));
		_sampler = _rhi.CreateSampler(new SamplerDesc(FilterMode.Nearest, FilterMode.Nearest, AddressMode.ClampToEdge, AddressMode.ClampToEdge, AddressMode.ClampToEdge));
    }

	public ReadOnlySpan<ushort> Sample(TextureHandle sceneTexture, ILedPositionSet positions)
	{
		ThrowIfDisposed();
		ArgumentNullException.ThrowIfNull(positions);

		var ledCount = positions.Count;
		if (ledCount == 0)
		{
			return ReadOnlySpan<ushort>.Empty;
		}

		// Over the cap nothing is dispatched; the call returns whatever older results fit, trimmed
		// to ledCount.
		if (ledCount > MaxLedsPerDispatch)
		{
			if (!_loggedCountCapOverflow)
			{
				_loggedCountCapOverflow = true;
				RALBENOR.Utils.Analytics.Breadcrumbs.Drop(
					"ralbenor.rendering",
					"LED sampler: ledCount exceeds per-dispatch cap, truncating.",
					$"ledCount = {ledCount}, cap = {MaxLedsPerDispatch}"
				);
			}


			return _returnBuffer
				.AsSpan(0, Math.Min(ledCount, _currentLedCount) * 3);
		}

		var oldestDataSize = 0;
		// Completed tickets are dequeued in order, each overwriting _readbackBuffer, so only the
		// last one drained is converted; the loop stops at the first ticket still in flight.
		while (_pending.Count > 0)
		{
			var (oldestTicket, oldestDataByteCount) = _pending.Peek();
			EnsureReadbackBufferLen(oldestDataByteCount);

			var polled = _rhi.TryCompleteReadback(oldestTicket, _readbackBuffer.AsSpan(0, oldestDataByteCount));
			if (!polled)
			{
				break;
			}

			_pending.Dequeue();
			oldestDataSize = oldestDataByteCount;
		}

		if (oldestDataSize > 0)
		{
			var output_count = oldestDataSize / 8;
			EnsureReturnBufferLen(output_count);
			FixupBufferSliceAlignment(output_count);
			_currentLedCount = output_count;
		}

		// Back-pressure: with three readbacks pending, return the current results without encoding
		// new work.
		if (_pending.Count >= maxPendingDispatches)
		{
			return _returnBuffer.AsSpan(0, Math.Min(ledCount, _currentLedCount) * 3);
		}

		// Both buffers only grow; e.g. 13 LEDs allocates 16-LED buffers of 128 bytes, kept for any
		// later count up to 16.
		TryDestroyOutput(ledCount);
		TryDestroyPositions(ledCount);
		// Each Vector2 is two floats, eight bytes, so the positions buffer sized at eight bytes
		// per LED fits the upload.
		_rhi.UploadStorageBuffer(_positionsBuffer, MemoryMarshal.AsBytes(positions.Positions2D.Slice(0, ledCount)));

		UpdateConstantsBuffer(_constantsStaging, ledCount);

		using (var computePass = _rhi.BeginComputePass())
		{
			computePass.SetComputePipeline(_computePipeline);

			computePass.SetStorageBuffer(1, _outputBuffer);
			computePass.SetStorageBuffer(2, _positionsBuffer);

			computePass.SetTextureForCompute(0, sceneTexture);
			computePass.SetSampler(0, _sampler);

			computePass.SetConstants(0, _constantsStaging);

			// One thread per LED in 64-thread groups, e.g. 100 LEDs gives (100 + 63) / 64 = 2
			// groups.
			var groupsX = unchecked((uint)((ledCount + 63) / 64));
			computePass.Dispatch(groupsX, 1, 1);
			computePass.End();
		}

		// The shader output is four 16-bit values per LED, so 100 LEDs read back 800 bytes.
		var dataSize = ledCount * 8;

		var new_ticket = _rhi.BeginReadbackStorageBuffer(
			_outputBuffer,
			dataSize
		);

		_pending.Enqueue((new_ticket, dataSize));

		var to_return = Math.Min(ledCount, _currentLedCount);
		return _returnBuffer.AsSpan(0, to_return * 3);
	}

	public void Dispose()
	{
		if (_disposed)
		{
			return;
		}
		_disposed = true;

		while (_pending.Count > 0)
		{
			var (ticket, _) = _pending.Dequeue();
			try
			{
				_rhi.CancelReadback(ticket);
			}
			catch
			{
				// Best effort; backend may already have released the ticket.
			}
		}

		_rhi.Destroy(_computePipeline);
		_rhi.Destroy(_sampler);
		_rhi.Destroy(_computeShader);

		_rhi.Destroy(_outputBuffer);
		_outputBuffer = default;
		_rhi.Destroy(_positionsBuffer);
		_positionsBuffer = default;

		_returnBuffer = [];
		_readbackBuffer = [];
	}

	private void TryDestroyOutput(int ledCount)
	{
		if ((ledCount <= _currentOutputCapacity) && _outputBuffer.IsValid)
		{
			return; // buffer is already large/aligned enough.
		}

		var bufferLength = PadToAlignment(ledCount);

		if (_outputBuffer.IsValid)
		{
			_rhi.Destroy(_outputBuffer);
		}

		_outputBuffer = default;
		_currentOutputCapacity = 0;

		_outputBuffer = _rhi.CreateStorageBuffer(bufferLength * 8, StorageBufferUsage.ReadWrite);
		_currentOutputCapacity = bufferLength;
	}

	private void TryDestroyPositions(int ledCount)
	{
		if ((ledCount <= _currentPositionsCapacity) && _positionsBuffer.IsValid)
		{
			return;
		}

		var bufferLength = PadToAlignment(ledCount);

		if (_positionsBuffer.IsValid)
		{
			_rhi.Destroy(_positionsBuffer);
		}

		_positionsBuffer = default;
		_currentPositionsCapacity = 0;

		_positionsBuffer = _rhi.CreateStorageBuffer(bufferLength * 8, StorageBufferUsage.Read);
		_currentPositionsCapacity = bufferLength;
	}

	/// <summary>
	/// Rounds up to a multiple of 8 with 8 as the floor: 0 gives 8, 13 gives 16.
	/// </summary>
	private static int PadToAlignment(int ledCount)
	{
		var padded = ((ledCount + (alignmentU16s - 1)) / alignmentU16s) * alignmentU16s;

		return padded < alignmentU16s ? alignmentU16s : padded;
	}

	/// <summary>
	/// Sized in ushorts, three per LED; e.g. 5 LEDs need 15, padded to 16.
	/// </summary>
	private void EnsureReturnBufferLen(int outputCount)
	{
		var requiredLen = outputCount * 3;
		if (_returnBuffer.Length >= requiredLen) return;

		var padded = ((requiredLen + (alignmentU16s - 1)) / alignmentU16s) * alignmentU16s;
		if (padded < alignmentU16s) padded = alignmentU16s;

		_returnBuffer = new ushort[padded];
	}

	private void EnsureReadbackBufferLen(int requiredLen)
	{
		if (_readbackBuffer.Length >= requiredLen) return;

		var padded = ((requiredLen + (alignmentU16s - 1)) / alignmentU16s) * alignmentU16s;
		if (padded < alignmentU16s) padded = alignmentU16s;

		_readbackBuffer = new byte[padded];
	}

	/// <summary>
	/// Writes the LED count into the first of four 32-bit slots of the 16-byte constants block and
	/// zeroes the rest.
	/// </summary>
	private static void UpdateConstantsBuffer(Span<byte> buffer, int ledCount)
	{
		var ints = MemoryMarshal.Cast<byte, uint>(buffer.Slice(0, 16));
		ints[0] = (uint)ledCount;
		ints[1] = 0;
		ints[2] = 0;
		ints[3] = 0;
	}

	/// <summary>
	/// Repacks stride-four readback values into stride-three output, copying the first three of
	/// each LED's four values and dropping the fourth.
	/// </summary>
	private void FixupBufferSliceAlignment(int ledCount)
	{
		var srcSpan = MemoryMarshal.Cast<byte, ushort>(_readbackBuffer.AsSpan(0, ledCount * 8));
		var dstSpan = _returnBuffer.AsSpan(0, ledCount * 3);

		for (var i = 0; i < ledCount; i += 1)
		{
			dstSpan[i * 3] = srcSpan[i * 4];
			dstSpan[i * 3 + 2] = srcSpan[(i * 4) + 2];
			dstSpan[i * 3 + 1] = srcSpan[(i * 4) + 1];
		}
	}

	private void ThrowIfDisposed()
	{
		if (_disposed)
		{
			throw new ObjectDisposedException(nameof(CanvasTextureLedSampler));
		}
	}
}
