/*
 * Turns show frames into one flat byte stream and back. Each record is a header holding the
 * frame's time in milliseconds after the first frame, then exactly DmxChannelsCount bytes from the
 * frame's single universe, then a CRC over header and data. The collection overload sets the
 * reference time, the per-frame overloads build records, and Deserialize slices the stream back
 * into records of the same fixed size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using CommunityToolkit.Diagnostics;
using RALBENOR.Output.Models;

namespace RALBENOR.Output.ProManaged.StandaloneShow;

public sealed class DmxUsbProMk2FrameSerializer(ICrcCalculator? crcCalculator = null) : BaseFrameSerializer(crcCalculator: crcCalculator)
{
	/// <summary>
	///     Gets the frame size in bytes.
	/// </summary>
	private int GetFrameSize(ushort dmxChannelsCount)
	{
		// Every record has this fixed length, so callers must use the same channel count for
		// writing and reading.
		return FrameHeaderSize + dmxChannelsCount + FrameCrcSize;
	}

	/// <inheritdoc />
	public override byte[] Serialize(IEshowParameters parameters, IEnumerable<StandaloneShowFrame> frames, DateTimeOffset? startTimeUtc = null)
	{
		Guard.IsNotNull(parameters);
		Guard.IsNotNull(frames);

		List<byte> result = [];
		if (frames.Any())
		{
			// Any startTimeUtc passed in is replaced by the first frame's time, so the first
			// record always gets timestamp 0.
			startTimeUtc = frames.First().ReceivedAtUtc;
			foreach (StandaloneShowFrame frame in frames)
			{
				byte[] serializedFrame = Serialize(parameters, startTimeUtc.Value, frame);
				result.AddRange(serializedFrame);
			}
		}

		return [.. result];
	}

	/// <inheritdoc />
	public override byte[] Serialize(IEshowParameters parameters, DateTimeOffset startTimeUtc, StandaloneShowFrame frame)
	{
		Guard.IsNotNull(parameters);
		Guard.IsNotNull(frame);

		TimeSpan frameTime = frame.ReceivedAtUtc - startTimeUtc;
		return Serialize(parameters, frame, frameTime);
	}

	/// <inheritdoc />
	public override byte[] Serialize(IEshowParameters parameters, StandaloneShowFrame frame, TimeSpan frameTime)
	{
		if (frame.Universes.Count() != 1)
		{
			// Multi-universe frames are rejected because a record has room for only one channel
			// block.
			throw new Exception($"{nameof(frame)} can contain only one universe");
		}

		byte[] result = new byte[GetFrameSize(parameters.DmxChannelsCount)];
		// The cast truncates fractional milliseconds, so 12.9 ms is written as 12.
		Array.Copy(BitConverter.GetBytes((uint)frameTime.TotalMilliseconds), result, FrameHeaderSize);
		// Array.Copy throws when the universe holds fewer than DmxChannelsCount bytes, and any
		// extra bytes are not written.
		Array.Copy(frame.Universes.First().ToArray(), 0, result, FrameHeaderSize, parameters.DmxChannelsCount);
		// The CRC covers every byte before the CRC slot, that is the header and the channel data.
		Array.Copy(CrcCalculator.Calculate(result[..^FrameCrcSize]), 0, result, FrameHeaderSize + parameters.DmxChannelsCount, FrameCrcSize);
		return result;
	}

	/// <inheritdoc />
	public override IEnumerable<StandaloneShowFrame> Deserialize(byte[] serializedFrames, ushort dmxChannelsCount, uint expectedFramesCount)
	{
		List<StandaloneShowFrame> frames = [];
		int singleFrameSize = GetFrameSize(dmxChannelsCount);
		// A trailing partial record is ignored. For example, a buffer holding 2.5 records with an
		// expected count of 5 yields 2 frames.
		int frameCount = (int)Math.Min(serializedFrames.Length / singleFrameSize, expectedFramesCount);
		for (var i = 0; i < frameCount; i++)
		{
			int from = i * singleFrameSize;
			int to = from + singleFrameSize;
			byte[] serializedFrame = serializedFrames[new Range(from, to)];

			uint timestamp = DmxUsbDevice.ConvertBytesToUInt32(serializedFrame[..FrameHeaderSize]);
			byte[] data = serializedFrame[FrameHeaderSize..^FrameCrcSize];
			List<IEnumerable<byte>> dataList = [data];
			StandaloneShowFrame framej = new()
			{
				ReceivedAtUtc = DateTimeOffset.FromUnixTimeMilliseconds(timestamp),
				Universes = dataList
			};

			frames.Add(framej);
		}

		return frames;
	}
}
