/*
 * Byte-backed two-value flag that fits a single byte field.
 */
namespace RALBENOR.Output.ProManaged.DinPixie;

public enum NoYesType : byte
{
  No = 0,
  Yes = 1,
}
