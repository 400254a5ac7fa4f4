using Avalonia.Media;

namespace RALBENOR.PageIntros;

/// <summary>
/// One row of a page-intro card: an icon, its <see cref="Glyph"/> and
/// <see cref="Tile"/> brushes, a title and a body.
/// </summary>
public sealed record PageIntroCardRow(string Icon, IBrush Glyph, IBrush Tile, string Title, string Body);

/// <summary>
/// A page's intro card: a title, its rows and the "Got it" button label.
/// </summary>
public sealed record PageIntroCard(string Title, IReadOnlyList<PageIntroCardRow> Rows, string GotIt);
