/*
 * Named wheel record holding an ordered list of slot records.
 */
namespace RALBENOR.Data.Fixtures.Gdtf;

public sealed record GdtfWheelData
{
	public required string Name { get; init; }
	public required List<GdtfWheelSlotData> Slots { get; init; }
}
