/*
 * Works out frame-record sizes and supplies a CRC calculator shared by frame serializers, while
 * subclasses provide the actual serialize and deserialize overloads. A record is a 4-byte header,
 * then each universe's channels plus an optional per-universe offset, then a 2-byte CRC.
 */
namespace RALBENOR.Output.ProManaged.StandaloneShow;

public abstract class BaseFrameSerializer : IFrameSerializer
{
    private readonly ICrcCalculator _crcCalculator;

    protected ICrcCalculator CrcCalculator => _crcCalculator;

    public BaseFrameSerializer (ICrcCalculator? crcCalculator = null)
    {
        // With no calculator passed, a Crc16Ccitt instance is used, so CrcCalculator is never null
        // after construction.
        _crcCalculator = crcCalculator ?? new Crc16Ccitt ();
    }

    public ushort FrameHeaderSize => 4;
    public ushort FrameCrcSize => 2;

    public virtual byte UniverseOffsetNumberInTheFrameSize => 0;

    public virtual int GetSerializedFrameRecordLength (ushort dmxChannelsCount, int universesCount)
    {
        // Example: 512 channels and 2 universes with offset 0 give 4 + 512 * 2 + 2 = 1030 bytes; a
        // subclass returning offset 1 gets 4 + 513 * 2 + 2 = 1032.
        return FrameHeaderSize +
            (dmxChannelsCount + UniverseOffsetNumberInTheFrameSize) * universesCount +
            FrameCrcSize;
    }

    abstract public IEnumerable<StandaloneShowFrame> Deserialize (byte[] serializedFrames, ushort dmxChannelsCount, uint expectedFramesCount);

    abstract public byte[] Serialize (Models.IEshowParameters parameters, IEnumerable<StandaloneShowFrame> frames, DateTimeOffset? pointOfReference = null);

    abstract public byte[] Serialize (Models.IEshowParameters parameters, DateTimeOffset startTimeUtc, StandaloneShowFrame frame);

    abstract public byte[] Serialize (Models.IEshowParameters parameters, StandaloneShowFrame frame, TimeSpan frameTime);
}
