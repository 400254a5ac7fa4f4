/*
 * Multiplies the milliseconds per beat (60000 / bpm) by bars; 120 bpm, 2 bars gives 1000 ms.
 */
namespace RALBENOR.Data;

public static class TempoConverter
{
    public static double BarsToMilliseconds(double bpm, double bars)
    {
        return (60000 / bpm) * bars;
    }
}
