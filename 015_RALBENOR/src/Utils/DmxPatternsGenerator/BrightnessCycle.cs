using System;
using System.Buffers;

namespace RALBENOR.Utils.DmxPatternsGenerator;

/// <summary>
/// Линейный мигающий паттерн, 4 секунды.
/// </summary>
public sealed class BrightnessCycle : IDmxPattern
{
    /// <summary>Полный цикл: вверх + вниз, мс.</summary>
    public const long PeriodMs = 4000;

    /// <summary>
    /// Sets every channel to the same level; it rises from 0 to 255 over the first 2000 ms of each
    /// period and falls back over the rest.
    /// </summary>
    public void FillDmxFrame(byte[] frame, long elapsedMs)
    {
        var phase = elapsedMs % PeriodMs;
        const long half = 2000;

        // Multiplying before dividing keeps integer precision; for example a phase of 1000 gives
        // 1000 * 255 / 2000 = 127, and a phase of 3000 mirrors it to 127.
        var value = (byte)((phase <= half ? phase : PeriodMs - phase) * 255 / half);

        Array.Fill(frame, value);
    }
}
