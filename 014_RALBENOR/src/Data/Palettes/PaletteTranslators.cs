namespace RALBENOR.Data.Palettes;

/// <summary>
/// Lookup and capability queries for palettes. Global, stateless: the family is
/// an explicit argument, no ambient family set anywhere
/// (ARCHITECTURE.md → Sharing state → The palette vocabulary).
///
/// <para>
/// Adding a family is one file implementing <see cref="IPaletteFamilyTranslator"/>
/// and one entry in the table; nothing else edits (ARCHITECTURE.md → Sharing
/// state → Palettes).
/// </para>
/// </summary>
public static class PaletteTranslators
{
    /// <summary>Whether the fixture yields a capture for the family at either DMX extreme — a question asked of the fixture, not a declared flag.</summary>
    public static bool Has(Fixtures.FixtureRecord fixture, Fixtures.AttributeCategory family) =>
        For(family).Capture(fixture, _ => 0) is not null ||
        For(family).Capture(fixture, _ => 255) is not null;

    /// <summary>
    /// Throws for any category without a translator in the table, so callers must only pass palette
    /// families; Has inherits that throw.
    /// </summary>
    public static IPaletteFamilyTranslator For(Fixtures.AttributeCategory family) =>
        Table.TryGetValue(family, out IPaletteFamilyTranslator? translator)
            ? translator
            : throw new ArgumentOutOfRangeException(nameof(family), family, "Not a palette family.");

    /// <summary>
    /// Keyed by each translator's own Family, so two translators claiming one family make
    /// ToDictionary throw when the class first initialises.
    /// </summary>
    private static readonly IReadOnlyDictionary<
        Fixtures.AttributeCategory,
        IPaletteFamilyTranslator
    > Table = new IPaletteFamilyTranslator[]
    {
        new IntensityTranslator(),
        new PositionTranslator(),
        new ColourTranslator(),
        new SlotFamilyTranslator(Fixtures.AttributeCategory.Gobo),
        new SlotFamilyTranslator(Fixtures.AttributeCategory.Beam),
    }.ToDictionary(t => t.Family);
}
