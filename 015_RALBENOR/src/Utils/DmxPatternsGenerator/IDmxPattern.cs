/*
 * Writes one DMX frame, for the given elapsed time, into a caller-supplied byte array.
 */
namespace RALBENOR.Utils.DmxPatternsGenerator;

public interface IDmxPattern
{
	void FillDmxFrame(byte[] frame, long elapsed);
}
