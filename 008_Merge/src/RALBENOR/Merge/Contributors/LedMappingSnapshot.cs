/*
 * Immutable value holding 16-bit red, green and blue levels (0 to 65535) with coarse and fine DMX
 * addresses per colour, settable only during initialization.
 */
namespace RALBENOR.Merge.Contributors;

public readonly struct LedMappingSnapshot
{
    public ushort R { get; init; }
    public ushort G { get; init; }
    public ushort B { get; init; }
    public int RedDmxAddress { get; init; }
    public int GreenDmxAddress { get; init; }
    public int BlueDmxAddress { get; init; }
    public int RedFineDmxAddress { get; init; }
    public int GreenFineDmxAddress { get; init; }
    public int BlueFineDmxAddress { get; init; }
}
