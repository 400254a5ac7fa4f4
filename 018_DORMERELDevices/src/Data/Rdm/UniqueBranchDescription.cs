using System;
using CommunityToolkit.Diagnostics;

namespace DORMEREL.Devices.Data.Rdm;

/// <summary>
/// The unique branch description within a parameter data
/// </summary>
public sealed record UniqueBranchDescription
{
	/// <summary>
	/// Creates a new instance of the <see cref="UniqueBranchDescription"/> class.
	/// </summary>
	public UniqueBranchDescription()
	{
	}

	/// <summary>
	/// Creates a new instance of the <see cref="UniqueBranchDescription"/> class.
	/// </summary>
	/// <param name="uid">
	/// The unique device identifier queued.
	/// </param>
	public UniqueBranchDescription(byte[] uid)
	{
		// A UID is exactly 6 bytes; any other length throws before a field is set.
		Guard.HasSizeEqualTo(uid, 6, nameof(uid));
		// Array index 0 is taken as the most significant byte, matching ToBytes, so a round trip
		// keeps the order.
		Byte0 = uid[0];
		Byte1 = uid[1];
		Byte2 = uid[2];
		Byte3 = uid[3];
		Byte4 = uid[4];
		Byte5 = uid[5];
	}

	/// <summary>
	/// Creates a new instance of the <see cref="UniqueBranchDescription"/> class.
	/// </summary>
	/// <param name="uid">
	/// The unique device identifier queued.
	/// </param>
	public UniqueBranchDescription(ulong uid)
	{
		// Only the low 48 bits are used, and bits 48 to 63 are dropped. For example,
		// 0x0000_1234_5678_9ABC gives 12 34 56 78 9A BC.
		Byte0 = (byte)(uid >> 40);
		Byte1 = (byte)(uid >> 32);
		Byte2 = (byte)(uid >> 24);
		Byte3 = (byte)(uid >> 16);
		Byte4 = (byte)(uid >> 8);
		Byte5 = (byte)uid;
	}

	/// <summary>
	/// The 48bit unique identifier (most significant byte)
	/// </summary>
	public byte Byte0 { get; init; }

	/// <summary>
	/// The 48bit unique identifier (byte)
	/// </summary>
	public byte Byte1 { get; init; }

	/// <summary>
	/// The 48bit unique identifier (byte)
	/// </summary>
	public byte Byte2 { get; init; }

	/// <summary>
	/// The 48bit unique identifier (byte)
	/// </summary>
	public byte Byte3 { get; init; }

	/// <summary>
	/// The 48bit unique identifier (byte)
	/// </summary>
	public byte Byte4 { get; init; }

	/// <summary>
	/// The 48bit unique identifier (least significant byte)
	/// </summary>
	public byte Byte5 { get; init; }

	/// <summary>
	/// Gets a byte array version of <see cref="UniqueBranchDescription"/>.
	/// </summary>
	/// <returns>
	/// An array of bytes, MSB first, that represent the <see cref="UniqueBranchDescription"/> values.
	/// </returns>
	public byte[] ToBytes() =>
	[
		Byte0,
		Byte1,
		Byte2,
		Byte3,
		Byte4,
		Byte5
	];

	/// <summary>
	/// Gets a UInt64 version of the <see cref="UniqueBranchDescription"/>.
	/// </summary>
	/// <returns>
	/// An unsigned 64 version of the current <see cref="UniqueBranchDescription"/>.
	/// </returns>
	public ulong ToUInt64() => ((ulong)Byte0 << 40) | ((ulong)Byte1 << 32) | ((ulong)Byte2 << 24) | ((ulong)Byte3 << 16) | ((ulong)Byte4 << 8) | Byte5;

	/// <inheritdoc cref="object.ToString()" />
	public override string ToString() => BitConverter.ToString(this.ToBytes());
}
