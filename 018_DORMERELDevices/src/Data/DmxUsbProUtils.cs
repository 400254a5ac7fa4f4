using System;
using CommunityToolkit.Diagnostics;

namespace DORMEREL.Devices.Data;

/// <summary>
/// Utility methods for DMX USB Pro devices
/// </summary>
public static class DmxUsbProUtils
{
	/// <summary>
	/// Gets the message data length.
	/// </summary>
	/// <param name="data">The data.</param>
	/// <exception cref="System.ArgumentOutOfRangeException">data</exception>
	public static ushort GetMessageDataLength(byte[] data)
	{
		Guard.IsNotNull(data, nameof(data));

		// Ensure we have enough data to get the length
		// At least need 4 bytes: [Start(1), Label(1), Length(2)]
		if (data.Length < 4)
		{
			throw new ArgumentOutOfRangeException(nameof(data));
		}

		// Reads the length from offsets 2 and 3 in host byte order. On a little-endian host, bytes
		// 0x00 0x02 give 512.
		return BitConverter.ToUInt16(data, 2);
	}

	/// <summary>
	/// Gets the expected end of packet offset.
	/// </summary>
	/// <param name="data">The data.</param>
	public static int GetExpectedEndOfPacketOffset(byte[] data)
	{
		// Throws if data is null or shorter than the 4-byte header, before any offset is worked
		// out.
		var dataLength = GetMessageDataLength(data);

		if (dataLength > data.Length)
		{
			// -1 means the declared length is larger than the buffer received.
			return -1;
		}

		// This is the index just past the data, which is where the end byte sits. For example, a
		// length of 2 gives 6.
		return 4 + dataLength;
	}

	/// <summary>
	/// Creates the packet for device.
	/// </summary>
	/// <param name="label">The label.</param>
	/// <returns>
	/// New packet that can be sent directly to device that includes the DMX channels to send
	/// </returns>
	public static byte[] CreatePacketForDevice(byte label) => CreatePacketForDevice(label, []);

	/// <summary>
	/// Creates the packet for device.
	/// </summary>
	/// <param name="label">The label.</param>
	/// <param name="data">The data to include in the packet.</param>
	/// <returns>
	/// New packet that can be sent directly to device that includes the DMX channels to send
	/// </returns>
	public static byte[] CreatePacketForDevice(byte label, byte[]? data)
	{
		// Some messages do not have data
		data ??= [];

		// 5 = [Start(1), Label(1), Length(2), End(1)]
		var tmpLength = 5 + data.Length;

		// Empty or null data gives a 5-byte packet: 7E, label, 00, 00, E7.
		var packet = new byte[tmpLength];

		// First byte is the start byte
		packet[0] = 0x7E;

		// Second byte is the label
		packet[1] = label;

		// Next write the length of the data. Messages are encoded as
		// little endian so if the system isn't, make it so
		var len = BitConverter.GetBytes(data.Length);
		// GetBytes follows host order, so the bytes are reversed on big-endian hosts to keep the
		// length little-endian on the wire.
		if (BitConverter.IsLittleEndian == false)
		{
			Array.Reverse(len);
		}

		// Only the low two bytes of the int length are written. For example, 513 bytes of data is
		// written as 01 02.
		packet[2] = len[0];
		packet[3] = len[1];

		// next copy the data into the packet
		Buffer.BlockCopy(data, 0, packet, 4, data.Length);

		// finally add the end of packet byte
		packet[tmpLength - 1] = 0xE7;

		return packet;
	}
}
