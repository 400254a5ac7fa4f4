/*
 * Maps the output port number, start-on-powerup flag and port-backup flag to and from one control
 * byte. Bit 0 marks port 1, bit 5 marks port 2, bit 1 is start-on-powerup and bit 2 is port
 * backup. Deserialize copies the given parameters and replaces only these three values.
 */
using CommunityToolkit.Diagnostics;
using RALBENOR.Output.Models;
using RALBENOR.Utils;

namespace RALBENOR.Output.ProManaged.StandaloneShow;

/// <summary>
///     Specialized serializer for DMX USB PRO MK2 header control byte.
/// </summary>
public class DmxUsbProMk2HeaderControlByteSerializer : IHeaderControlByteSerializer
{
	/// <inheritdoc />
	public IEshowParameters Deserialize(byte controlByte, IEshowParameters parameters)
	{
		Guard.IsNotNull(parameters);

		(byte outputPortNumber, bool startOnPowerup, bool outputPortBackup) = Deserialize(controlByte);

		return new EshowParameters(parameters) with
		{
			OutputPortBackup = outputPortBackup,
			OutputPortNumber = outputPortNumber,
			StartOnPowerup = startOnPowerup
		};
	}

	private static (byte outputPortNumber, bool startOnPowerup, bool outputPortBackup) Deserialize(byte controlByte)
	{
		bool outputPortBackup = global::RALBENOR.Utils.Utils.GetBit(controlByte, 2);

		byte outputPortNumber;
		// Bit 5 takes precedence over bit 0, so 0x21 decodes as port 2.
		if (global::RALBENOR.Utils.Utils.GetBit(controlByte, 5))
		{
			outputPortNumber = 2;
		}
		else
		{
			outputPortNumber = (byte)(global::RALBENOR.Utils.Utils.GetBit(controlByte, 0) ? 1 : 0);
		}

		bool startOnPowerup = global::RALBENOR.Utils.Utils.GetBit(controlByte, 1);

		return new(outputPortNumber, startOnPowerup, outputPortBackup);
	}

	/// <inheritdoc />
	public byte Serialize(IEshowParameters parameters)
	{
		Guard.IsNotNull(parameters);
		var result = (byte)0;

		// Port numbers above 2 set neither port bit, so they read back as port 0.
		if (parameters.OutputPortNumber == 0)
		{
			result = global::RALBENOR.Utils.Utils.SetBit(result, 0, false);
		}
		else if (parameters.OutputPortNumber == 1)
		{
			result = global::RALBENOR.Utils.Utils.SetBit(result, 0, true);
		}
		else if (parameters.OutputPortNumber == 2)
		{
			result = global::RALBENOR.Utils.Utils.SetBit(result, 5, true);
		}

		bool startOnPowerup = parameters.StartOnPowerup;
		// The flag bits are set whatever the port branch did, because each port branch touches
		// only bit 0 or bit 5.
		result = global::RALBENOR.Utils.Utils.SetBit(result, 1, startOnPowerup);

		bool outputPortBackup = parameters.OutputPortBackup;
		result = global::RALBENOR.Utils.Utils.SetBit(result, 2, outputPortBackup);

		return result;
	}
}
