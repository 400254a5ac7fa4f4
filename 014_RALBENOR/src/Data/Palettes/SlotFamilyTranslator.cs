using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State.Palettes;

namespace RALBENOR.Data.Palettes;

/// <summary>
/// The shared translator for the slot families (Gobo, Beam). A slot pair's
/// meaning spans ALL the family's channels — rotation and the wheel index are
/// one meaning, distributed across channels — so capture covers every present
/// channel of the family, not only single-index channels
/// (CONCEPT.md → The catalog: CAPTURE HAS NO SINGLE-CHANNEL SHAPE).
/// </summary>
public sealed class SlotFamilyTranslator(
    Fixtures.AttributeCategory family
) : IPaletteFamilyTranslator
{
    /// <summary>
    /// Rejected at construction so a translator can never exist for a non-slot family.
    /// </summary>
    private readonly Fixtures.AttributeCategory _family =
        family is Fixtures.AttributeCategory.Gobo or Fixtures.AttributeCategory.Beam
            ? family
            : throw new ArgumentOutOfRangeException(nameof(family), family, "Only Gobo and Beam are slot families.");

    public Fixtures.AttributeCategory Family => _family;

    /// <summary>
    /// Slot families are per-fixture state, so they are never pooled, in line with
    /// Shared.IsControl.
    /// </summary>
    public bool CanShare => false;

    public PaletteValue? Capture(FixtureRecord fixture, Func<Guid, byte> dmxOf) =>
        LevelChannels.CaptureFamily(fixture, Family, _ => true, dmxOf);

    /// <summary>
    /// Always null: no shared layer exists for slot families, whatever is captured.
    /// </summary>
    public PaletteValue? SharedOf(IReadOnlyList<PaletteValue> captured) => null;

    public IReadOnlyDictionary<Guid, byte>? Apply(PaletteValue value, FixtureRecord fixture, out ApplyQuality quality)
    {
        quality = ApplyQuality.Exact;

        Dictionary<Guid, byte> writes = [];
        LevelChannels.ApplyFamily(value, fixture, Family, _ => true, writes);
        return writes.Count > 0 ? writes : null;
    }
}
