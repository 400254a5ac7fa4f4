/*
 * Works out what a pixie driver sends: control bytes, from a universe offset or from a universe
 * counted against a start id, together with output and section choices, and DMX payloads closed by
 * a final byte.
 */
using RALBENOR.Data;
using RALBENOR.Data.Models.Network;

namespace RALBENOR.Output.ProManaged.DinPixie;

public interface IPixieDriverAssistant
{
  byte CalculatePatchedControlByte(ushort outputUniverseIndex);
  byte CalculateControlByte(ushort universeOffset, PixieDriverOutputs outputs,PixieDriverOutputSections pixieDriverOutputSections);
  byte CalculateControlByte(IUniverse universe, ushort startUniverseId, PixieDriverOutputs outputs, PixieDriverOutputSections pixieDriverOutputSections);
  byte[] GetDmxData(byte lastDmxByte, IUniverse universe);
  byte[] GetDmxData(byte lastDmxByte, byte[] dmx);
  /// <summary>
  /// Slot and pixel sizes depend on the pixel ordering and the pixel mode.
  /// </summary>
  int GetLastDmxSlot(IPixieDriver device, Data.Enums.PixelOrderingType pixelOrderingType);
  int GetPixelSize(PixelMode pixelMode);
}
