namespace RALBENOR.Data.Services.ShowPackage;

/// <summary>
/// Provides checksum computation for RALBENOR.show segments.
/// CRC32 matches IEEE 802.3 (Ethernet) polynomial, as required for RALBENOR.show checksums.
/// CRC16 uses CCITT (x^16 + x^12 + x^5 + 1) with seed 0xFFFF, zero XOR, no reflect.
/// </summary>
public static class Crc
{
   /// <summary>
   /// Both tables are built once per process when the class is first used and shared by every call.
   /// </summary>
   private static readonly ushort[] Table = BuildTable();
   private static readonly uint[] Table32 = BuildTable32();

   private static ushort[] BuildTable()
   {
      var table = new ushort[256];
      const ushort poly = 0x1021;
      for (int i = 0; i < 256; i++)
      {
         // The CRC16 table is MSB-first: the byte goes into the high bits and shifts left, with no
         // reflection.
         ushort crc = (ushort)(i << 8);
         for (int j = 0; j < 8; j++)
         {
            crc = (crc & 0x8000) != 0
               ? (ushort)((crc << 1) ^ poly)
               : (ushort)(crc << 1);
         }
         table[i] = crc;
      }
      return table;
   }

   private static uint[] BuildTable32()
   {
      var table = new uint[256];
      // 0xEDB88320 is the bit-reversed form of 0x04C11DB7, which is why this table shifts right,
      // LSB-first.
      const uint poly = 0xEDB88320u;
      for (uint i = 0; i < 256; i++)
      {
         uint crc = i;
         for (int j = 0; j < 8; j++)
         {
            crc = (crc & 1) != 0 ? (crc >> 1) ^ poly : crc >> 1;
         }
         table[i] = crc;
      }
      return table;
   }

   /// <summary>
   /// Computes standard CRC16 (CCITT, poly 0x1021, seed 0xFFFF, no reflect, zero XOR).
   /// </summary>
   public static ushort Compute16(ReadOnlySpan<byte> data)
   {
      ushort crc = 0xFFFF;
      foreach (var b in data)
      {
         // The index combines the top byte of the running CRC with the input byte, which is
         // table-driven CCITT-FALSE; an empty input returns 0xFFFF.
         crc = (ushort)((crc << 8) ^ Table[((crc >> 8) ^ b) & 0xFF]);
      }
      return crc;
   }

   /// <summary>
   /// Computes standard CRC32 (polynomial 0xEDB88320 reflected, seed 0xFFFFFFFF, final XOR 0xFFFFFFFF).
   /// </summary>
   public static uint Compute32(ReadOnlySpan<byte> data)
   {
      uint crc = 0xFFFFFFFFu;
      foreach (var b in data)
      {
         crc = (crc >> 8) ^ Table32[(int)(crc ^ b) & 0xFF];
      }
      // The final inversion means an empty input returns 0.
      return crc ^ 0xFFFFFFFFu;
   }
}
