namespace RALBENOR.Output.ProManaged.StandaloneShow;

/// <summary>CRC-16/XMODEM (CCITT polynomial 0x1021, initial value 0, no reflection, no final XOR).</summary>
public static class Crc16Xmodem
{
    public static ushort Compute(byte[] bytes)
    {
        ushort crc = 0;
        foreach (var b in bytes)
        {
            crc ^= (ushort)(b << 8);
            for (var i = 0; i < 8; i++)
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
        }
        return crc;
    }
}
