using CommunityToolkit.Diagnostics;

namespace DORMEREL.Devices.Data;

/// <summary>
/// Describes a device's firmware version
/// </summary>
public sealed record FirmwareDescription
{
	/// <summary>
	/// Creates a new instance of the <see cref="FirmwareDescription"/> class.
	/// </summary>
	/// <param name="firmwareLSB">
	/// The firmware least significant byte
	/// </param>
	/// <param name="firmwareMSB">
	/// The firmware most significant byte
	/// </param>
	/// <param name="betaNumber">
	/// The beta release number
	/// </param>
	public FirmwareDescription(byte firmwareLSB, byte firmwareMSB, byte betaNumber)
	{
		// Both bytes are stored exactly as given; any value 0 to 255 is accepted and nothing
		// checks how they relate to each other.
		FirmwareLSB = firmwareLSB;
		FirmwareMSB = firmwareMSB;
		BetaNumber = betaNumber;
	}

	/// <summary>
	/// Creates a new instance of the <see cref="FirmwareDescription"/> class.
	/// </summary>
	/// <param name="firmwareVersionType">
	/// The firmware version type
	/// </param>
	/// <param name="betaNumber">
	/// The beta release number
	/// </param>
	public FirmwareDescription(FirmwareVersionType firmwareVersionType, byte betaNumber)
	{
		Guard.IsNotNull(firmwareVersionType, nameof(firmwareVersionType));

		// Only the two firmware bytes are copied out of the struct, so this record compares equal
		// to one built from the same raw bytes with the first constructor.
		FirmwareLSB = firmwareVersionType.FirmwareLSB;
		FirmwareMSB = firmwareVersionType.FirmwareMSB;
		// The beta number is independent of the version type; the single-argument overload passes
		// 0.
		BetaNumber = betaNumber;
	}

	/// <summary>
	/// Creates a new instance of the <see cref="FirmwareDescription"/> class.
	/// </summary>
	/// <param name="firmwareVersionType">
	/// The firmware version type
	/// </param>
	public FirmwareDescription(FirmwareVersionType firmwareVersionType) : this(firmwareVersionType, 0)
	{
	}

	/// <summary>
	/// The firmware least significant byte
	/// </summary>
	public byte FirmwareLSB { get; init; }

	/// <summary>
	/// The firmware most significant byte
	/// </summary>
	public byte FirmwareMSB { get; init; }

	/// <summary>
	/// The beta release number
	/// </summary>
	public byte BetaNumber { get; init; }
}
