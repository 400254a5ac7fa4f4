/*
 * Builds and reads whole show files as a header followed by frame records. Header work goes to an
 * IHeaderSerializer, and frame work goes to an IFrameSerializer. On read, the header is parsed
 * first, and its channel count and frame count then drive the frame deserializer on the bytes
 * after HeaderFullSize.
 */
using CommunityToolkit.Diagnostics;
using RALBENOR.Output.Models;

namespace RALBENOR.Output.ProManaged.StandaloneShow;

/// <summary>
/// Represents a Eshow serializer implementation.
/// </summary>
public sealed class EshowSerializer : IEshowSerializer
{
	private readonly string _fileFormatVersion;
	private readonly string _fileExtension;
	private readonly IFrameSerializer _frameSerializer;
	private readonly IHeaderSerializer _headerSerializer;
	public const ushort ShowNameMaxLength = 128;
	/// <summary>
	/// Offset of the header CRC. HeaderSerializer uses it as the padded header length, so header
	/// plus CRC is 256 bytes.
	/// </summary>
	public const int CrcInHeaderOffset = 254;

	public string FileFormatVersion => _fileFormatVersion;

	public string FileExtension => _fileExtension;

	private IFrameSerializer FrameSerializer => _frameSerializer;

	private IHeaderSerializer HeaderSerializer => _headerSerializer;

	/// <summary>
	/// Initializes a new instance of the <see cref="EshowSerializer"/> class.
	/// </summary>
	public EshowSerializer(string fileFormatVersion, string fileExtension, IFrameSerializer frameSerializer, IHeaderSerializer? headerSerializer = null)
	{
		Guard.IsNotNullOrEmpty(fileFormatVersion);
		Guard.IsNotNullOrEmpty(fileExtension);
		Guard.IsNotNull(frameSerializer);

		_fileFormatVersion = fileFormatVersion;
		_fileExtension = fileExtension;
		_frameSerializer = frameSerializer;
		// The default header serializer uses the same version string, and its constructor throws
		// unless that string has exactly four characters.
		_headerSerializer = headerSerializer ?? new HeaderSerializer(fileFormatVersion);
	}

	/// <inheritdoc />
	public IReadOnlyCollection<byte> SerializeHeader(IEshowParameters parameters)
	{
		return HeaderSerializer.Serialize(parameters);
	}

	/// <inheritdoc />
	public int GetFrameRecordLength(ushort dmxChannelsCount, byte showFrameTimestampSize, int countOfUnversesInTheFrame)
	{
		return FrameSerializer.GetSerializedFrameRecordLength(dmxChannelsCount, countOfUnversesInTheFrame);
	}

	/// <inheritdoc />
	public byte[] Serialize(IEshowParameters paramerters, IEnumerable<StandaloneShowFrame> frames, DateTimeOffset? pointOfReferenceUtc = null, IEshowSerializer? eshowSerializer = null)
	{
		Guard.IsNotNull(paramerters);
		Guard.IsNotNull(frames);

		// Only the header can come from another serializer; the frame records always come from
		// this instance's frame serializer.
		IEshowSerializer serializer = eshowSerializer ?? this;
		// The header's frame count is taken from the parameters, not counted from frames, so the
		// caller must set it to match.
		EshowParameters parameters = new EshowParameters(paramerters) with
		{
			FramesCount = paramerters.FramesCount
		};

		List<byte> result = [.. serializer.SerializeHeader(parameters)];
		// The frames are appended straight after the header. Their timestamps are relative to the
		// first frame, because the frame serializer replaces the reference time.
		result.AddRange(FrameSerializer.Serialize(paramerters, frames, pointOfReferenceUtc));
		return [.. result];
	}

	/// <inheritdoc />
	public IEshow Deserialize(byte[] data, byte showFrameTimestampSize, byte showCrcSize, byte showHeaderSize)
	{
		IEshowParameters header = HeaderSerializer.Deserialize(data);
		// Frame records start right after the fixed-size header, 256 bytes with the default header
		// serializer.
		byte[] frames = data[HeaderSerializer.HeaderFullSize..];
		// The header's frame count caps how many records are read, so trailing bytes beyond that
		// count are ignored.
		IEnumerable<StandaloneShowFrame> framesDeserialized = FrameSerializer.Deserialize(frames, header.DmxChannelsCount, header.FramesCount);

		return new Eshow(header, framesDeserialized);
	}

	/// <inheritdoc />
	public IEshow Deserialize(byte[] data)
	{
		IEshowParameters header = HeaderSerializer.Deserialize(data);
		byte[] frames = data[HeaderSerializer.HeaderFullSize..];
		IEnumerable<StandaloneShowFrame> framesDeserialized = FrameSerializer.Deserialize(frames, header.DmxChannelsCount, header.FramesCount);

		return new Eshow(header, framesDeserialized);
	}

	/// <inheritdoc />
	public IEshowParameters DeserializeHeader(byte[] data, byte showHeaderSize, byte showCrcSize)
	{
		return HeaderSerializer.Deserialize(data);
	}

	/// <inheritdoc />
	public StandaloneShowHeaderReadResult TryDeserializeHeader(byte[] data)
	{
		return HeaderSerializer.TryDeserialize(data);
	}
}
