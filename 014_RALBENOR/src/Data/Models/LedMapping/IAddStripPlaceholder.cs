/*
 * A selectable LED-mapping placeholder that also reports a start DMX address and a maximum channel
 * length.
 */
namespace RALBENOR.Data.Models.LedMapping;

public interface IAddStripPlaceholder : ILedMappingFixturePlaceholder
{
    uint MaxDmxChannelLength { get; }
    uint StartDmxAddress { get; }
}
