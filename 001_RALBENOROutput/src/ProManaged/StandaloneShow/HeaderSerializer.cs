/*
 * Writes and reads the fixed 256-byte show header and keeps the field offsets the same in both
 * directions. The layout is a 4-byte version, a 128-byte name padded with spaces, a 4-byte frame
 * count, a 2-byte channel count shifted by a fixed offset, the control byte, a delay byte and a
 * 2-byte loop count. Padding bytes of 0x70 fill the header to byte 254, and a CRC over those 254
 * bytes follows. Deserialize throws on bad input, while TryDeserialize reports an Empty or
 * Malformed status. A header made entirely of 0x70 counts as empty.
 */
using System.Linq;
using CommunityToolkit.Diagnostics;
using RALBENOR.Output.Models;

namespace RALBENOR.Output.ProManaged.StandaloneShow;

/// <summary>
/// Serializes an Eshow header.
/// </summary>
public sealed class HeaderSerializer : IHeaderSerializer
{
	/// <summary>
	///    DMX USB PRO MK2 .ESHOW header version string.
	/// </summary>
	public const string DmxUsbProMk2HeaderFormatVersionString = "SFA1";

	private readonly IHeaderControlByteSerializer _headerControlByteSerializer;

	private readonly ushort _dmxChannelsCountFixOffset;

	private readonly string _fileFormatVersion;

	private readonly ICrcCalculator _crcCalculator;

	private readonly ushort _headerFullSize;

	/// <summary>
	///     Initializes a new instance of the <see cref="HeaderSerializer" /> class.
	/// </summary>
	/// <param name="fileFormatVersion">File format version.</param>
	/// <param name="dmxChannelsCountFixOffset">Default is 0.</param>
	/// <param name="headerControlByteSerializer">Default is <see cref="DmxUsbProMk2HeaderControlByteSerializer" />.</param>
	/// <param name="crcCalculator">Default is <see cref="Crc16Ccitt" />.</param>
	public HeaderSerializer(string fileFormatVersion, ushort dmxChannelsCountFixOffset = 0,
		IHeaderControlByteSerializer? headerControlByteSerializer = null, ICrcCalculator? crcCalculator = null)
	{
		// The version must have exactly the length of "SFA1", four characters, because the reader
		// slices exactly that many bytes.
		Guard.HasSizeEqualTo(fileFormatVersion, DmxUsbProMk2HeaderFormatVersionString.Length);

		_dmxChannelsCountFixOffset = dmxChannelsCountFixOffset;
		_fileFormatVersion = fileFormatVersion;
		_crcCalculator = crcCalculator ?? new Crc16Ccitt();
		_headerControlByteSerializer = headerControlByteSerializer ?? new DmxUsbProMk2HeaderControlByteSerializer();

		// 254 bytes of fields and padding plus a 2-byte CRC gives 256.
		_headerFullSize = EshowSerializer.CrcInHeaderOffset + sizeof(ushort);
	}

	private IHeaderControlByteSerializer HeaderControlByteSerializer => _headerControlByteSerializer;

	private ushort DmxChannelsCountFixOffset => _dmxChannelsCountFixOffset;

	/// <inheritdoc />
	public ushort HeaderFullSize => _headerFullSize;

	private string FileFormatVersion => _fileFormatVersion;

	private ICrcCalculator CrcCalculator => _crcCalculator;

	private IEshowParameters DeserializeValidatedHeader(byte[] header, byte showHeaderSize, byte showCrcSize, out int offset)
	{
		if (header == null)
		{
			throw new ArgumentNullException(nameof(header));
		}

		// showHeaderSize is the minimum buffer length. Callers pass 254, so the CRC bytes need not
		// be present.
		if (header.Length < showHeaderSize)
		{
			throw new ArgumentException(null, nameof(header));
		}

		offset = 0;
		int nextOffset = offset + FileFormatVersion.Length;
		string version = DmxUsbDevice.ConvertBytesToString(header[offset..nextOffset]);
		if (!FileFormatVersion.Equals(version, StringComparison.Ordinal))
		{
			throw new ArgumentException("File format version doesn't match", nameof(header));
		}

		offset = nextOffset;
		nextOffset = offset + 128;
		byte[] name = header[offset..nextOffset];
		// The name ends at its first zero byte; without one, all 128 bytes are used.
		int indexOfZero = Array.IndexOf(name, (byte)0);
		if (indexOfZero != -1)
		{
			// IndexOf is relative to the name slice, so the offset is added to index into the
			// header. A zero at name index 10 gives header[4..14].
			indexOfZero += offset;
			name = header[offset..indexOfZero];
		}

		// Trim removes the space padding that Serialize writes after shorter names.
		string decodedName = DmxUsbDevice.ConvertBytesToString(name).Trim();

		offset = nextOffset;
		nextOffset = offset + 4;
		uint numOfFrames = DmxUsbDevice.ConvertBytesToUInt32(header[offset..nextOffset]);
		offset = nextOffset;
		nextOffset = offset + 2;
		// The stored count includes the fix offset. If the stored count is smaller than the
		// offset, the result is negative and Convert.ToUInt16 below throws OverflowException.
		int numOfChannels = DmxUsbDevice.ConvertBytesToUInt16(header[offset..nextOffset]) - DmxChannelsCountFixOffset;
		// The control byte sits at offset 138 (4 + 128 + 4 + 2), followed by the delay byte at 139
		// and the loop count at 140–141.
		byte headerControlByte = header[nextOffset];
		offset = nextOffset + 1;
		nextOffset = offset + 1;
		byte delayBeforeLooping = header[offset];
		offset = nextOffset;
		nextOffset = offset + 2;
		var loopCount = DmxUsbDevice.ConvertBytesToUInt16(header[offset..nextOffset]);

		IEshowParameters parameters = new EshowParameters
		{
			DelayBeforeLooping = delayBeforeLooping,
			DmxChannelsCount = Convert.ToUInt16(numOfChannels),
			FramesCount = numOfFrames,
			LoopCount = loopCount,
			Name = decodedName
		};

		// Port and power-up settings live in the control byte and are merged into the parameters
		// by the control byte serializer.
		parameters = HeaderControlByteSerializer.Deserialize(headerControlByte, parameters);

		// Fields end at 142; 112 padding bytes reach 254, and the CRC size brings the offset to
		// the end of the header.
		offset = nextOffset + 112 + showCrcSize;
		return parameters;
	}

	/// <inheritdoc />
	public StandaloneShowHeaderReadResult TryDeserialize(byte[] header)
	{
		// 254, the header without its CRC, is the minimum accepted length.
		var fullHeaderSize = HeaderFullSize - 2;
		if (header is null || header.Length < fullHeaderSize)
		{
			return StandaloneShowHeaderReadResult.Malformed($"Invalid header buffer length: got {header?.Length ?? 0} bytes, expected at least {fullHeaderSize}");
		}

		// The empty check runs before the version check, so an all-padding buffer reports Empty
		// rather than a version mismatch.
		if (IsEmptyHeader(header))
		{
			return StandaloneShowHeaderReadResult.Empty();
		}

		// First 4 bytes = file format version string ("SFA1")
		var version = DmxUsbDevice.ConvertBytesToString(header[..FileFormatVersion.Length]);
		if (!FileFormatVersion.Equals(version, StringComparison.Ordinal))
		{
			return StandaloneShowHeaderReadResult.Malformed($"File format version mismatch: expected '{FileFormatVersion}', got '{version}'.");
		}

		try
		{
			// Any exception from parsing becomes a Malformed result carrying the exception
			// message.
			var parameters = DeserializeValidatedHeader(header, Convert.ToByte(fullHeaderSize), 2, out _);
			return StandaloneShowHeaderReadResult.Valid(parameters);
		}
		catch (Exception ex)
		{
			return StandaloneShowHeaderReadResult.Malformed(ex.Message);
		}
	}

	private bool IsEmptyHeader(byte[] header)
	{
		// At most 256 bytes are checked, so a 254-byte buffer of 0x70 also counts as empty.
		int checkLength = Math.Min(header.Length, HeaderFullSize);
		for (var i = 0; i < checkLength; i++)
		{
			// 0x70 is the padding byte Serialize writes after the loop count.
			if (header[i] != 0x70)
			{
				return false;
			}
		}

		return true;
	}

	/// <inheritdoc />
	public IEshowParameters Deserialize(byte[] header)
	{
		return DeserializeValidatedHeader(header, Convert.ToByte(HeaderFullSize - 2), 2, out _);
	}

	/// <inheritdoc />
	public byte[] Serialize(IEshowParameters parameters)
	{
		Guard.IsNotNull(parameters);

		List<byte> header = [];

		//Magic version
		byte[] version = DmxUsbDevice.ConvertStringToBytes(FileFormatVersion);
		header.AddRange(version);

		//Show name
		byte[] name = Enumerable.Repeat(0x20, 128).Select(i => (byte)i).ToArray();
		var encodedName = DmxUsbDevice.ConvertStringToBytes(parameters.Name);
		Array.Copy(encodedName, name, encodedName.Length);
		header.AddRange(name);

		//Frame count
		byte[] framesCount = DmxUsbDevice.ConvertUInt32ToBytes(parameters.FramesCount);
		header.AddRange(framesCount);

		//Channels per frame count
		byte[] numOfChannels = DmxUsbDevice.ConvertUInt16ToBytes(Convert.ToUInt16(parameters.DmxChannelsCount + DmxChannelsCountFixOffset));
		header.AddRange(numOfChannels);

		//Control byte 
		byte headerControlByte = HeaderControlByteSerializer.Serialize(parameters);
		header.Add(headerControlByte);

		//Delay before looping
		header.Add(parameters.DelayBeforeLooping);

		//Loop count
		byte[] loopCount = DmxUsbDevice.ConvertUInt16ToBytes(parameters.LoopCount);
		header.AddRange(loopCount);

		//Pad header with NOP
		byte[] remainingBytes = Enumerable.Repeat<byte>(0x70, EshowSerializer.CrcInHeaderOffset - header.Count).ToArray();
		header.AddRange(remainingBytes);

		//CRC

		byte[] crc = CrcCalculator.Calculate(header.ToArray());
		header.AddRange(crc);

		return [.. header];
	}
}
