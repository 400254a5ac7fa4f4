/*
 * Converts LED colour list indices to and from colours. It also computes a maximum DMX repeat rate
 * from the MAB time and the break time.
 */
using Avalonia.Media;
using RALBENOR.Output;

namespace RALBENOR.Utils;

public interface IRalbenorDeviceAssistant
{
    Color ConvertIndexToColor(RalbenorLedColourListOrder index);
    RalbenorLedColourListOrder ConvertColorToIndex(Color color);
    byte CalculateDmxRepeatRateMax(ushort dmxMabTime, ushort dmxBreakTime);
}
