/*
 * Packs standalone-show frames into fixed-layout binary records for a Pixie driver and reads them
 * back. Each record is a header holding a millisecond time and the universe count, then each
 * universe's DMX channels followed by one id byte, then a CRC over everything before it. The
 * frame-list Serialize walks the frames in order and writes each one through the per-frame
 * Serialize. Deserialize reads the first header to size the records and slices the buffer using
 * GetSerializedFrameRecordLength.
 */
using System.Runtime.CompilerServices;

using CommunityToolkit.Diagnostics;

using RALBENOR.Output.Models;

namespace RALBENOR.Output.ProManaged.StandaloneShow;

public sealed class PixieDriverFrameSerializer(ICrcCalculator? crcCalculator = null) : BaseFrameSerializer(crcCalculator)
{
    private static readonly int[] CorrectUniversesCountValues;

    /// <summary>
    /// One trailing id byte follows each universe's channel data, and both the record length and
    /// the read and write offsets count it.
    /// </summary>
    public override byte UniverseOffsetNumberInTheFrameSize => 1;

    public override byte[] Serialize(IEshowParameters parameters,
        IEnumerable<StandaloneShowFrame> frames,
        DateTimeOffset? endTimeUtc = null)
    {
        Guard.IsNotNull(parameters);
        Guard.IsNotNull(frames);

        var serializedFramesByteList = new List<byte>();

        if (frames.Any())
        {
            // Written times are offsets from the first frame's arrival.
            var firstFrameReceivedAtUtc = frames.First()
                .ReceivedAtUtc;

            if (endTimeUtc == null)
            {
                endTimeUtc = frames.Last()
                    .ReceivedAtUtc;
            }

            StandaloneShowFrame? previousFrame = null;

            // Each frame is written only once the next one is seen, stamped with the next frame's
            // offset from the first; frames at 0, 40 and 80 ms store 40 and 80, and the last
            // stores endTimeUtc minus the first time, which defaults to 80.
            foreach (var frame in frames)
            {
                if (previousFrame != null)
                {
                    var relativeFrameTime = frame.ReceivedAtUtc - firstFrameReceivedAtUtc;

                    var serializedFrameBytes = Serialize(parameters, previousFrame, relativeFrameTime);

                    serializedFramesByteList.AddRange(serializedFrameBytes);
                }

                previousFrame = frame;
            }

            //add last
            if (previousFrame != null)
            {
                var relativeFrameTime = endTimeUtc!.Value - firstFrameReceivedAtUtc;

                var serializedFrameBytes = Serialize(parameters, previousFrame, relativeFrameTime);

                serializedFramesByteList.AddRange(serializedFrameBytes);
            }
        }

        return serializedFramesByteList.ToArray();
    }

    public override byte[] Serialize(IEshowParameters parameters,
        DateTimeOffset endTimeUtc,
        StandaloneShowFrame frame)
    {
        Guard.IsNotNull(parameters);
        Guard.IsNotNull(frame);

        // Here the stored time is the span from the frame's arrival to endTimeUtc, not an offset
        // from a first frame.
        var frameTime = endTimeUtc - frame.ReceivedAtUtc;

        return Serialize(parameters, frame, frameTime);
    }

    public override byte[] Serialize(IEshowParameters parameters,
        StandaloneShowFrame frame,
        TimeSpan frameTime)
    {
        Guard.IsNotNull(parameters);
        Guard.IsNotNull(frame);

        var universesCount = frame.Universes.Count();

        // Rejects a frame whose universe count is not among CorrectUniversesCountValues before any
        // buffer is sized.
        if (!CorrectUniversesCountValues.Contains(universesCount))
        {
            throw new Exception("Pixie 드라이버의 최대 프레임 개수는 8개입니다.");
        }

        var dataLength = GetSerializedFrameRecordLength(parameters.DmxChannelsCount, universesCount);

        var data = new byte[dataLength];

        var serializedFrameHeader = SerializeFrameHeader(frameTime,
            Convert.ToUInt32(universesCount));

        Array.Copy(serializedFrameHeader,
            data,
            FrameHeaderSize);

        ushort nextUnivariseOffset = FrameHeaderSize;
        byte nextUniverseId = 0;

        // Each universe must hold at least DmxChannelsCount bytes; only that many are copied and
        // any extra bytes are dropped.
        foreach (var frameUniverse in frame.Universes)
        {
            Array.Copy(frameUniverse.ToArray(),
                0,
                data,
                nextUnivariseOffset,
                parameters.DmxChannelsCount);

            nextUnivariseOffset += parameters.DmxChannelsCount;

            // The id byte numbers the universes 0, 1, 2 in the order they are enumerated.
            if (UniverseOffsetNumberInTheFrameSize > 0)
            {
                data[nextUnivariseOffset] = nextUniverseId;
                nextUniverseId++;
            }

            nextUnivariseOffset += UniverseOffsetNumberInTheFrameSize;
        }

        // After the loop the offset equals the record length minus FrameCrcSize, so the CRC covers
        // the header and all universes and fills the last FrameCrcSize bytes.
        var dataToCalculateCrc = RuntimeHelpers.GetSubArray(data,
            ..^FrameCrcSize);

        Array.Copy(CrcCalculator.Calculate(dataToCalculateCrc),
            0,
            data,
            nextUnivariseOffset,
            FrameCrcSize);

        return data;
    }

    public byte[] SerializeFrameHeader(TimeSpan frameTime,
        uint universesCount)
    {
        // The cast drops fractional milliseconds.
        var time = (uint)frameTime.TotalMilliseconds;

        // The universe count is stored minus one in the upper bits and the time in the low 16
        // bits; only the low 16 bits of the time are kept. For 2 universes at 500 ms the
        // value is 0x000101F4, written in machine byte order.
        return BitConverter.GetBytes((universesCount - 1) << 16 | (time & 0xFFFF));
    }

    public (TimeSpan FrameTime, uint UniversesCount) DeserializeFrameHeader(byte[] data)
    {
        Guard.IsNotNull(data);

        // Reads the first four bytes in machine byte order, matching SerializeFrameHeader.
        var value = BitConverter.ToUInt32(data);

        const uint universesCountBitMask = 0b00111111111111110000000000000000;
        const uint frameTimeBitMask = 0b00000000000000001111111111111111; //frame time up to 65535 ms

        // Bits 16 to 29 carry the stored count and bits 30 and 31 are ignored; shifting down 16
        // and adding 1 turns 0x000101F4 back into 2 universes and 500 ms.
        var universesCount = value & universesCountBitMask;

        const byte shiftSizeInBits = 2 * sizeof(byte) * 8;

        universesCount = universesCount >> shiftSizeInBits;

        universesCount = universesCount + 1;

        var milliseconds = value & frameTimeBitMask;

        return (TimeSpan.FromMilliseconds(milliseconds), universesCount);
    }

    public override IEnumerable<StandaloneShowFrame> Deserialize(byte[] serializedFrames,
        ushort dmxChannelsCount,
        uint expectedFramesCount)
    {
        var frames = new List<StandaloneShowFrame>();

        // An empty buffer yields an empty list.
        if (serializedFrames.Any())
        {
            var serializedFrameHeader = RuntimeHelpers.GetSubArray(serializedFrames,
                new(0, FrameHeaderSize));

            var (_, universesCount) = DeserializeFrameHeader(serializedFrameHeader);

            var frameSize = GetSerializedFrameRecordLength(dmxChannelsCount,
                Convert.ToInt32(universesCount));

            // The count is the number of whole records that fit, capped at expectedFramesCount;
            // 2.5 records' worth of bytes gives 2.
            var framesCount = (long)Math.Min((double)serializedFrames.Length / frameSize, expectedFramesCount);

            for (var frameIndex = 0; frameIndex < framesCount; frameIndex++)
            {
                // The offset multiplies the index by the current frameSize, which is reassigned
                // from each frame's own header only after that frame's slice is taken.
                var offset = frameIndex * frameSize;
                var end = offset + frameSize;

                var serializedFrame = RuntimeHelpers.GetSubArray(serializedFrames,
                    new(offset, end));

                var serializedFrameHeaderBytes = RuntimeHelpers.GetSubArray(serializedFrame,
                    new(0, FrameHeaderSize));

                var (frameTime, universesInsideFrameCount) = DeserializeFrameHeader(serializedFrameHeaderBytes);

                frameSize = GetSerializedFrameRecordLength(dmxChannelsCount,
                    Convert.ToInt32(universesInsideFrameCount));

                var milliseconds = (long)frameTime.TotalMilliseconds;

                ushort nextUniverseOffset = FrameHeaderSize;

                var universes = new List<IEnumerable<byte>>();

                for (var universeIndex = 0; universeIndex < universesInsideFrameCount; universeIndex++)
                {
                    var end2 = nextUniverseOffset + dmxChannelsCount;

                    var serializedUniverseFrame = RuntimeHelpers.GetSubArray(serializedFrame,
                        new(nextUniverseOffset, end2));

                    universes.Add(serializedUniverseFrame);

                    nextUniverseOffset += dmxChannelsCount;
                    nextUniverseOffset += UniverseOffsetNumberInTheFrameSize;
                }

                // The stored millisecond value becomes a time that many milliseconds after the
                // Unix epoch; the id bytes and the CRC are skipped, not read back.
                var frame = new StandaloneShowFrame
                {
                    ReceivedAtUtc = DateTimeOffset.FromUnixTimeMilliseconds(milliseconds),
                    Universes = universes
                };

                frames.Add(frame);
            }
        }

        return frames;
    }

    public override int GetSerializedFrameRecordLength(ushort dmxChannelsCount,
        int universesCount)
    {
        // For 512 channels and 2 universes this is FrameHeaderSize + 1026 + FrameCrcSize.
        return FrameHeaderSize +
               ((dmxChannelsCount + UniverseOffsetNumberInTheFrameSize) * universesCount) +
               FrameCrcSize;
    }
}
