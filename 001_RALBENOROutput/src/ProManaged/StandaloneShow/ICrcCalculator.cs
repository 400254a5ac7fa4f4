/*
 * Computes a checksum over bytes; ResultSize gives its length in bytes.
 */
using DORMEREL.Devices.Data;

namespace RALBENOR.Output.ProManaged.StandaloneShow;

public interface ICrcCalculator
{
  public ushort ResultSize { get; }

  /// <summary>
  ///   Returns CRC.
  /// </summary>
  byte[] Calculate(byte[] data);
}
