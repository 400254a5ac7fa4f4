/*
 * One wheel slot: its name, optional image bytes and facet count.
 */
namespace RALBENOR.Data.Fixtures.Gdtf;

public sealed record GdtfWheelSlotData
{
	public required string Name { get; init; }
	public byte[]? ImageData { get; init; }
	public int? FacetCount { get; init; }
}
