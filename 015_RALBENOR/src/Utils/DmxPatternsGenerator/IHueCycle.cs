/*
 * Extends the DMX pattern with per-channel colour bytes for a cycle time in milliseconds, given
 * separately for RGB and RGBW fixtures. Helpers map a normalized position to linear or
 * inverse-linear values, returned either as DMX bytes or as doubles scaled to a maximum.
 */
namespace RALBENOR.Utils.DmxPatternsGenerator;

public interface IHueCycle : IDmxPattern
{
	byte GetRedForRgb(long cycleTimeMs);
	byte GetGreenForRgb(long cycleTimeMs);
	byte GetBlueForRgb(long cycleTimeMs);

	byte GetRedForRgbw(long cycleTimeMs);
	byte GetGreenForRgbw(long cycleTimeMs);
	byte GetBlueForRgbw(long cycleTimeMs);
	byte GetWhiteForRgbw(long cycleTimeMs);

	byte GetLinearDmxValue(double normalizedX);
	byte GetLinearDmxValue(double max, double normalizedX);
	byte GetInverseLinearDmxValue(double normalizedX);
	byte GetInverseLinearDmxValue(double max, double normalizedX);
	double GetLinearValue(double max, double normalizedX);
	double GetInverseLinearValue(double max, double normalizedX);
}
