namespace DORMEREL.Devices.Data;

/// <summary>
/// Represents the different firmware versions of DORMEREL DMX USB Pro
/// devices
/// </summary>
public record struct FirmwareVersionType
{
	/// <summary>
	/// The firmware LSB
	/// </summary>
	public byte FirmwareLSB;

	/// <summary>
	/// The firmware MSB
	/// </summary>
	public byte FirmwareMSB;
}
