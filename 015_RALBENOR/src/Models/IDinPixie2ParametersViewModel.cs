/*
 * Extends the pixie driver parameters with a custom LED protocol: nanosecond high times for bit 0
 * and bit 1, a period and a reset time, each with read-only bounds.
 */
#nullable enable

namespace RALBENOR.Models;

public interface IDinPixie2ParametersViewModel : IPixieDriverParametersViewModel
{
    bool UseCustomProtocol { get; set; }

    ushort Bit0HighTimeNs { get; set; }
    ushort Bit1HighTimeNs { get; set; }
    ushort CustomPeriodMax { get; }
    ushort CustomPeriodMin { get; }
    ushort CustomPeriodNs { get; set; }
    uint CustomResetNs { get; set; }
    uint CustomResetNsMax { get; }
    uint CustomResetNsMin { get; }

    ushort HighTimeNsMax { get; }
    ushort HighTimeNsMin { get; }

    bool CustomProtocolAvailable { get; set; }
}
