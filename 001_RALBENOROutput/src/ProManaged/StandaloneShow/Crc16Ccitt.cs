/*
 * Computes a 16-bit CRC through Crc16Xmodem and returns it as two bytes in the host byte order
 * that BitConverter uses.
 */
namespace RALBENOR.Output.ProManaged.StandaloneShow;

public sealed class Crc16Ccitt : ICrcCalculator
{
    private readonly ushort _resultSize = 2;

    public ushort ResultSize => _resultSize;

    public byte[] Calculate (byte[] data)
    {
        return BitConverter.GetBytes (CalculateCrc16Ccitt (data));
    }

    public ushort CalculateCrc16Ccitt (byte[] bytes)
    {
        return Crc16Xmodem.Compute (bytes);
    }
}
