using System.Text.RegularExpressions;

namespace RALBENOR.Data.Fixtures;

/// <summary>
/// Token classifiers for rotation columns (turning index, turning degrees, rotation).
/// </summary>
public static partial class RotationWords
{
	/// <summary>
	/// Whether a column name denotes an indexable rotation (a turning mode or index).
	/// A token ending in <c>IndexingSupport</c> (indexing <i>support</i>) is an indexability flag,
	/// not a turning mode, so it does not count.
	/// </summary>
	public static bool NamesIndexing(string name) => IndexingWord().IsMatch(name);

	/// <summary>
	/// Whether a column name carries a measured rotation in degrees (unit <c>deg</c> or <c>°</c>),
	/// as distinct from an abstract fixture-specific index.
	/// </summary>
	public static bool NamesDegrees(string name) => DegreesUnit().IsMatch(name);

	/// <summary>
	/// Whether a column name denotes a rotation (including <c>indexed rotation</c>).
	/// </summary>
	public static bool NamesRotation(string name) => RotationWord().IsMatch(name);

	/// <summary>
	/// Whether a column name denotes a turning quantity — a rotation
	/// (<c>ROT</c> / <c>ROTATION</c> / <c>ROTATE</c>) or an index (<c>INDEX</c> / <c>IDX</c> / <c>INDEXED</c> /
	/// <c>INDEXING</c>).
	/// </summary>
	public static bool NamesTurning(string name) => NamesIndexing(name) || NamesRotation(name);

	/// <summary>
	/// A column name with a <c>ROT</c> prefix (optionally followed by a dot, then a <c>-</c> or blank
	/// delimiter) removed when it governs a gobo or prism word: <c>ROT-PRISM 1</c> is the rotation
	/// for prism 1, not a standalone rotation column.
	/// Lets such a column join its media kind's group rather than claim its own standalone one.
	/// </summary>
	public static string WithoutKind(string name) => RotationKind().Replace(name, string.Empty);

    // Whole-word matches (case-insensitive) of an index word. Leading letters are allowed, so a
    // prefixed key ("ABSINDEX") matches, while a word that continues past the index word
    // ("IndexingSupport") does not.
    [GeneratedRegex(@"\b[A-Z]*?(?:INDEXING|INDEXED|INDEX|IDX)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex IndexingWord();

    /// <summary>
    /// Whole-word match, case-insensitive, with leading letters allowed, so "PrismRot" and
    /// "GOBOROTATION" match. The word must end at a word boundary, though, so "ROTSPEED",
    /// "ROT_SPEED" and "ROT1" do not match: letters, digits and underscores all continue the word.
    /// "ROT 1" and "ROT-SPEED" do match. The plural "ROTATIONS" and "ROTATOR" count as rotation
    /// words too. Because of the trailing boundary, the order of the alternatives does not change
    /// which names match. This is the only check behind NamesRotation, and NamesTurning combines it
    /// with the index check.
    /// </summary>
    [GeneratedRegex(@"\b[A-Z]*?(?:ROTATIONS?|ROTATE|ROTATOR|ROT)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex RotationWord();

    // A measured rotation in degrees — the deg suffix or ° following its number ("ROT 180deg",
    // "-360°").
    [GeneratedRegex(@"\d\s*(?:DEG(?:REES?)?\b|°)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DegreesUnit();

    // A ROT prefix (then a dash or blank) ahead of a prism/gobo word. Removed, not replaced.
    [GeneratedRegex(@"\bROT\.?(?:\s*-\s*|\s+)(?=(?:PRISM|GOBO)\b)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex RotationKind();
}
