/*
 * Free DMX span whose end is inclusive: start 10 with 5 channels ends at 14.
 */
namespace RALBENOR.Data.Models.LedMapping;

public sealed record DmxAddressGap(
    uint StartAddress,
    uint AvailableChannels)
{
    public uint EndAddress => StartAddress + AvailableChannels - 1;
}
