/*
 * Converts between the generic show model (IEshowParameters plus StandaloneShowFrame lists) and
 * the $ON5 layout handled by DinPixieShowCodec. Serializing turns each frame into a scene whose
 * end time is counted in milliseconds from the first frame's arrival, trims every universe to the
 * slot count, and encodes header and scenes together. Deserializing reverses this: each frame's
 * timestamp is the previous scene's end time, counted from the Unix epoch, and the show's EndUtc
 * is the last scene's end. ToCodecHeader and FromCodecHeader carry the header values across and
 * map the output port number to and from the codec's configuration byte.
 */
using CommunityToolkit.Diagnostics;
using RALBENOR.Output.Models;

namespace RALBENOR.Output.ProManaged.StandaloneShow;

/// <summary>
/// DIN Pixie $ON5 EShow serializer/deserializer.
/// </summary>
public sealed class DinPixieEshowSerializer : IEshowSerializer
{
    private const int HeaderSize = 131;

    public string FileExtension => ".eshow";
    public string FileFormatVersion => "DIN-Pixie-\\$ON5";

    public byte[] Serialize (IEshowParameters paramerters, IEnumerable<StandaloneShowFrame> frames, DateTimeOffset? pointOfReferenceUtc = null, IEshowSerializer? eshowSerializer = null)
    {
        Guard.IsNotNull (paramerters);
        Guard.IsNotNull (frames);

        // The sequence is materialized once because it is counted and then indexed by position
        // below.
        var frameList = frames as IReadOnlyList<StandaloneShowFrame> ?? frames.ToList ();
        if (frameList.Count == 0)
            throw new ArgumentException ("A $ON5 show needs at least one frame.", nameof (frames));

        var header = ToCodecHeader (paramerters, (uint)frameList.Count);
        var slotsPerFrame = header.SlotsPerFrame;
        // Every end time is relative to the first frame. Example: frames at t0, t0+40 ms and
        // t0+100 ms with a reference of t0+150 ms give end times 40, 100 and 150; without a
        // reference the last scene ends at its own start and lasts 0 ms.
        var showStartUtc = frameList[0].ReceivedAtUtc;
        var scenes = new DinPixieShowScene[frameList.Count];
        for (var i = 0; i < frameList.Count; ++i)
        {
            // A scene is held until the next frame; the last one ends at the reference point when one is given.
            var sceneEndUtc = (i + 1 >= frameList.Count) ? (pointOfReferenceUtc ?? frameList[i].ReceivedAtUtc) : frameList[i + 1].ReceivedAtUtc;

            scenes[i] = new DinPixieShowScene (
                EndTimeMs: EndTimeMsOf (sceneEndUtc - showStartUtc, i),
                Frames: ToCodecFrames (frameList[i], slotsPerFrame, i));
        }

        return DinPixieShowCodec.Encode (header, scenes, false);
    }

    public IReadOnlyCollection<byte> SerializeHeader (IEshowParameters parameters)
    {
        Guard.IsNotNull (parameters);
        var buffer = new byte[HeaderSize];
        // No frames are given here, so the scene count comes from parameters.FramesCount.
        DinPixieShowCodec.EncodeHeader (ToCodecHeader (parameters, parameters.FramesCount), buffer);
        return buffer;
    }

    public int GetFrameRecordLength (ushort dmxChannelsCount, byte showFrameTimestampSize, int countOfUnversesInTheFrame)
    {
        // The record size passed is the channel count plus one, the same as FrameRecordSize in
        // ToCodecHeader; the timestamp-size argument is not used.
        return DinPixieShowCodec.SceneSize ((ushort)(dmxChannelsCount + 1), countOfUnversesInTheFrame);
    }

    public IEshow Deserialize (byte[] data, byte showFrameTimestampSize, byte showCrcSize, byte showHeaderSize) => Deserialize (data);
    public IEshow Deserialize (byte[] data)
    {
        Guard.IsNotNull (data);

        // The data is decoded as the Psa2 format, and any verdict other than Ok becomes an
        // InvalidDataException.
        var codecVerdict = DinPixieShowCodec.Decode (data, DinPixieShowFormat.Psa2, out var codecShow, 134);
        if (codecVerdict != DinPixieShowVerdict.Ok)
            throw new System.IO.InvalidDataException ($"Could not read the $ON5 show: {codecVerdict}.");

        var frames = new StandaloneShowFrame[codecShow.Scenes.Count];
        // Only relative times survive the round trip. Example: end times 40, 100 and 150 give
        // frame times of 0, 40 and 100 ms after the Unix epoch, and an EndUtc of 150 ms.
        uint previousEndMs = 0;
        for (var i = 0; i < frames.Length; ++i)
        {
            var scene = codecShow.Scenes[i];
            frames[i] = new StandaloneShowFrame
            {
                ReceivedAtUtc = DateTimeOffset.FromUnixTimeMilliseconds (previousEndMs),
                Universes = scene.Frames.Select (f => (IEnumerable<byte>)f.ToArray ()).ToArray ()
            };
            previousEndMs = scene.EndTimeMs;
        }

        return new Eshow (FromCodecHeader (codecShow.Header), frames)
        {
            EndUtc = DateTimeOffset.FromUnixTimeMilliseconds (previousEndMs)
        };
    }

    public IEshowParameters DeserializeHeader (byte[] data, byte showHeaderSize, byte showCrcSize)
    {
        Guard.IsNotNull (data);
        var verdict = DinPixieShowCodec.DecodeHeader (data, DinPixieShowFormat.Psa2, out var header);
        if (verdict != DinPixieShowVerdict.Ok)
            throw new System.IO.InvalidDataException ($"Could not read the $ON5 header: {verdict}.");

        return FromCodecHeader (header);
    }

    public StandaloneShowHeaderReadResult TryDeserializeHeader (byte[] data)
    {
        // A null or short buffer is reported as Malformed instead of throwing, which is where this
        // method differs from DeserializeHeader.
        if (data == null || data.Length < HeaderSize)
            return StandaloneShowHeaderReadResult.Malformed ($"The $ON5 header is too short: {(data != null ? data.Length : 0)} bytes, expected {HeaderSize}");

        // A header made up only of the byte 0x70 is reported as Empty and is not decoded.
        if (!data.AsSpan (0, HeaderSize).ContainsAnyExcept ((byte)0x70))
            return StandaloneShowHeaderReadResult.Empty ();

        var verdict = DinPixieShowCodec.DecodeHeader (data, DinPixieShowFormat.Psa2, out var header);
        if (verdict != DinPixieShowVerdict.Ok)
            return StandaloneShowHeaderReadResult.Malformed ($"Could not read the $ON5 header: {verdict}");

        return StandaloneShowHeaderReadResult.Valid (FromCodecHeader (header));
    }

    /// <summary>
    /// Map a numeric <c>OutputPortNumber</c> to the codec's output configuration byte.
    /// </summary>
    internal static byte MapToCodecFormatByte (byte outputPortNumber) => outputPortNumber switch
    {
        0 => 0,
        1 => 4,
        2 => 2,
        3 => 1,
        _ => throw new NotSupportedException ($"Unsupported OutputPortNumber: {outputPortNumber}")
    };

    /// <summary>
    /// Map a codec output configuration byte back to a numeric <c>OutputPortNumber</c>; unknown bytes read back as 0.
    /// </summary>
    private static byte MapFromCodecFormatByte (byte formatByte) => formatByte switch
    {
        1 => 3,
        2 => 2,
        4 => 1,
        _ => 0
    };

    /// <summary>
    /// Build the codec header from the show parameters. <c>OutputPortBackup</c> is not written.
    /// </summary>
    private static DinPixieShowHeader ToCodecHeader (IEshowParameters e, uint sceneCount) => new (
        Name: e.Name,
        SceneCount: sceneCount,
        FrameRecordSize: (ushort)(e.DmxChannelsCount + 1),
        OutputConfig: MapToCodecFormatByte (e.OutputPortNumber),
        PowerOn: e.StartOnPowerup,
        LoopDelay: e.DelayBeforeLooping,
        LoopCount: e.LoopCount);

    /// <summary>
    /// This is the inverse of ToCodecHeader. The channel count is FrameRecordSize minus one, and a
    /// missing OutputConfig (Psa1) reads as port 0. Ports round-trip as 1→4→1, 2→2→2 and 3→1→3.
    /// OutputPortBackup is always false because the header has no field for it.
    /// </summary>
    private static EshowParameters FromCodecHeader (DinPixieShowHeader h) => new ()
    {
        Name = h.Name,
        FramesCount = h.SceneCount,
        DmxChannelsCount = (ushort)h.SlotsPerFrame,
        OutputPortNumber = MapFromCodecFormatByte (h.OutputConfig.GetValueOrDefault ()),
        StartOnPowerup = h.PowerOn,
        OutputPortBackup = false,
        DelayBeforeLooping = h.LoopDelay,
        LoopCount = h.LoopCount
    };

    private static uint EndTimeMsOf (TimeSpan sinceStart, int index)
    {
        // Integer division drops sub-millisecond ticks, so 40.9 ms becomes 40. A frame that
        // arrived before the first one gives a negative value, and a span above uint.MaxValue
        // milliseconds (about 49.7 days) is rejected.
        var ms = sinceStart.Ticks / TimeSpan.TicksPerMillisecond;
        if (ms < 0 || ms > uint.MaxValue)
            throw new ArgumentOutOfRangeException (nameof (sinceStart), sinceStart, $"Scene #{index} end time is out of range: {ms} ms.");
        return (uint)ms;
    }

    private static ReadOnlyMemory<byte>[] ToCodecFrames (StandaloneShowFrame frame, int slotsPerFrame, int index)
    {
        Guard.IsNotNull (frame);
        var copies = new List<ReadOnlyMemory<byte>> (4);
        foreach (var u in frame.Universes)
        {
            // A universe that is already a byte[] is used without copying; any other sequence is
            // copied once.
            var bytes = u as byte[] ?? u.ToArray ();
            // Each universe must carry at least one slot per channel; anything beyond that is not stored.
            if (bytes.Length < slotsPerFrame)
                throw new ArgumentException (
                    $"$ON5: Scene #{index} universe has {bytes.Length} channels, expected exactly {slotsPerFrame} (SubUni/Net must be stripped upstream).",
                    nameof (frame));
            // AsMemory slices without copying, so the scene refers to the caller's array rather
            // than to a duplicate of it.
            copies.Add (bytes.AsMemory (0, slotsPerFrame));
        }
        return copies.ToArray ();
    }
}
