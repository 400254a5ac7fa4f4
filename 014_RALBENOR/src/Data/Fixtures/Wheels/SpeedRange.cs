/*
 * Converts a normalized 0–1 speed into a DMX value spanning Min..Max, and a DMX value back into a
 * percentage, counting from Max when IsInverted.
 */
namespace RALBENOR.Data.Fixtures.Wheels;

public readonly record struct SpeedRange(int Min, int Max, bool IsInverted)
{
    public double ToDmx(double normalized) =>
        IsInverted
            ? Max - normalized * (Max - Min)
            : Min + normalized * (Max - Min);

    public double ToPercent(int dmx)
    {
        // An empty or reversed range would divide by zero or a negative span, so it reports 0
        // instead.
        if (Max <= Min) return 0;
        return IsInverted
            ? (double)(Max - dmx) / (Max - Min) * 100
            : (double)(dmx - Min) / (Max - Min) * 100;
    }
}
