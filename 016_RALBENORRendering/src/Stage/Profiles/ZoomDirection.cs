using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace RALBENOR.Rendering.Stage.Profiles;

/// <summary>
/// The direction a zoom's presets name: most run from the narrowest beam to the
/// widest, but a few fixtures write it the other way round.
/// </summary>
public static partial class ZoomDirection
{
	/// <summary>A preset's name naming its wide end first.</summary>
	[GeneratedRegex(
		@"\b(flood|wide)\s*(->|-|–|>)\s*(spot|narrow)\b",
		RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
	private static partial Regex FromWideArrow();

	/// <summary>
	/// Whether a device's preset names say its zoom runs from the wide end first.
	/// One name speaking is enough.
	/// </summary>
	public static bool RunsWideFirst(IEnumerable<string> presetNames)
		=> presetNames.Any(name => name is not null && FromWideArrow().IsMatch(name));
}
