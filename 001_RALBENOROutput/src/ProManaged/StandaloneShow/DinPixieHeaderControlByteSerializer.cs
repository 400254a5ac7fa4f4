/*
 * Converts standalone-show parameters to and from the one control byte of a DIN-Pixie header: bit
 * 0 holds StartOnPowerup, bits 1 to 3 hold a device port code and bit 4 holds a relay flag, so
 * port numbers 0 to 3 come back unchanged after Serialize then Deserialize.
 */
using CommunityToolkit.Diagnostics;

using RALBENOR.Output.Models;
using RALBENOR.Utils;

namespace RALBENOR.Output.ProManaged.StandaloneShow;

public sealed class DinPixieHeaderControlByteSerializer : IHeaderControlByteSerializer
{
    public IEshowParameters Deserialize(byte controlByte,
        IEshowParameters parameters)
    {
        Guard.IsNotNull(parameters);

        const byte Pixie = 0;
        const byte Dmx = 1;
        const byte RelayBit = 4;

        var startOnPowerup = RALBENOR.Utils.Utils.GetBit(controlByte, 0);
        var relayActive = RALBENOR.Utils.Utils.GetBit(controlByte, RelayBit);
        var outputPortNumber = (byte) (controlByte >> 1);

        // Keeps only the three port-code bits; bit 4 was already read on its own as the relay
        // flag.
        outputPortNumber = (byte)(outputPortNumber & 0b111);

        // Code 0 means port 0 unless the relay bit is set, which marks port 1; code 1 is port 3,
        // code 4 is port 2, and any other code passes through unchanged.
        if (outputPortNumber == Pixie && relayActive)
        {
            outputPortNumber = Dmx;
        }
        else if (outputPortNumber == Dmx)
        {
            outputPortNumber = 3;
        }
        else if (outputPortNumber == 4)
        {
            outputPortNumber = 2;
        }

        var newParameters = new EshowParameters(parameters)
        {
            StartOnPowerup = startOnPowerup,
            OutputPortNumber = outputPortNumber,
            OutputPortBackup = Pixie != 0 //NOTE: default is no
        };

        return newParameters;
    }

    public byte Serialize(IEshowParameters parameters)
    {
        Guard.IsNotNull(parameters);

        byte outputPortNumber;

        switch (parameters.OutputPortNumber)
        {
            case 0 or 1 :
                outputPortNumber = 0;

                break;

            case 2 :
                outputPortNumber = 4;

                break;

            case 3 :
                outputPortNumber = 1;

                break;

            default :
                throw new NotSupportedException($"DIN-Pixie 동작 모드에는 OutputPortNumber 값({parameters.OutputPortNumber})만 설정할 수 있습니다.");
        }

        // Shifting moves the code into bits 1 to 3: port 2 with StartOnPowerup gives 4 << 1 = 8,
        // then bit 0 makes 9.
        byte result = outputPortNumber;

        result = (byte)(result << 1);

        // Port 1 shares code 0 with port 0 and is told apart only by the relay bit.
        if (parameters.OutputPortNumber == 1)
        {
            result = RALBENOR.Utils.Utils.SetBit(result, 4, true);
        }

        result = RALBENOR.Utils.Utils.SetBit(result, 0, parameters.StartOnPowerup);

        return result;
    }
}
