/*
 * Holds a firmware version as a V2 flag plus major, minor and beta numbers.
 */
namespace RALBENOR.Data;

public sealed record DinPixieFirmwareSeen
{
    public bool IsV2 { get; init; }

    public int Major { get; init; }

    public int Minor { get; init; }

    public int Beta { get; init; }
}
