// Stand-in for Projektanker.Icons.Avalonia.FontAwesome.FontAwesomeIconProvider (package
// Projektanker.Icons.Avalonia.FontAwesome, not served here). No FontAwesome glyph data is in the
// tree, so it answers "fa-" values with no path: those icons show as blank placeholders.
namespace Projektanker.Icons.Avalonia.FontAwesome;

public sealed class FontAwesomeIconProvider : IIconProvider
{
    public string Prefix => "fa";

    public string? GetIconPath(string value) => null;
}
