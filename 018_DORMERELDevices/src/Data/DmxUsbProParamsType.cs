namespace DORMEREL.Devices.Data;

/// <summary>
/// Represents the current set of DMX Parameters for DORMEREL DMX USB Pro Devices
/// </summary>
public record struct DmxUsbProParamsType
{
	/// <summary>
	/// The firmware for the device when the parameters was last received
	/// </summary>
	public FirmwareVersionType Firmware;

	/// <summary>
	/// The current break time for the device when the parameters was last received
	/// </summary>
	public byte BreakTime;

	/// <summary>
	/// The current mark after break time for the device when the parameters was last received
	/// </summary>
	public byte MaBTime;

	/// <summary>
	/// The refresh rate of the device when the parameters was last received
	/// </summary>
	public byte RefreshRate;
}
