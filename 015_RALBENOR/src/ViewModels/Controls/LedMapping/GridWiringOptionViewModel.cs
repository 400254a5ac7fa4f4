using System;
using System.Reactive;
using System.Windows.Input;
using RALBENOR.Data.Models.State.LedMapping;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels.Controls.LedMapping;

/// <summary>
/// One tile in the wiring-pattern collection. Pure data: pressing a tile hands its
/// <see cref="Wiring"/> to the caller's select action.
/// </summary>
public sealed partial class GridWiringOptionViewModel : ReactiveObject
{
    [Reactive]
    private bool _isSelected;

    /// <summary>
    /// The catalog index maps onto a grid this many tiles wide; for example, index 9 falls on row
    /// 2, column 1.
    /// </summary>
    public const int TilesPerRow = 4;

    private const string IconFolder = "avares://RALBENOR.Avalonia/Assets/Icons/WiringPatterns/";

    private readonly GridWiring _wiring;
    private readonly int _tileRow;
    private readonly int _tileColumn;
    private readonly string _iconSource;
    private readonly string _iconSourceActive;
    private readonly string _toolTip;
    private readonly ICommand _selectCommand;

    /// <param name="select">Called with this tile's <see cref="Wiring"/> when tapped.</param>
    /// <param name="index">Tile position in the catalog; drives the tile row and column.</param>
    /// <param name="localize">Resolves a language key to its translation (so the tooltip follows the UI language).</param>
    public GridWiringOptionViewModel(GridWiring wiring, int index, Action<GridWiring> select, Func<string, string>? localize = null)
    {
        _wiring = wiring;
        // Integer division and modulo by TilesPerRow set the tile's grid position, so reordering
        // the catalog moves tiles on screen.
        _tileRow = index / TilesPerRow;
        _tileColumn = index % TilesPerRow;

        var folder = IconFileName(wiring);
        // Every pattern needs both an -Inactive and an -Active SVG under this code, or the tile
        // has no icon for that state.
        _iconSource = $"{IconFolder}{folder}-Inactive.svg";
        _iconSourceActive = $"{IconFolder}{folder}-Active.svg";
        // With no localizer, keys are used as they are, so the tooltip shows the raw key instead
        // of failing.
        _toolTip = BuildToolTip(wiring, localize ?? (key => key));
        _selectCommand = ReactiveCommand.Create(() => select(_wiring));
    }

    public GridWiring Wiring => _wiring;
    public int TileRow => _tileRow;
    public int TileColumn => _tileColumn;
    public string IconSource => _iconSource;
    public string IconSourceActive => _iconSourceActive;
    public string ToolTip => _toolTip;
    public ICommand SelectCommand => _selectCommand;

    /// <summary>
    /// 4-character icon code naming the wiring pattern's SVG icon file: the start direction,
    /// the step direction, the lane-end direction (reversed for a serpentine walk), and the
    /// step direction again.
    /// </summary>
    internal static string IconFileName(GridWiring w)
    {
        var horizontal = w.Axis == GridAxis.Rows;
        var start = horizontal
            ? (w.StartsBottom ? 'D' : 'U')
            : (w.StartsRight ? 'R' : 'L');
        // vary and plain come from identical expressions, so the second and fourth letters always
        // match the third for a straight walk.
        var vary = horizontal
            ? (w.StartsRight ? 'L' : 'R')
            : (w.StartsBottom ? 'U' : 'D');
        var plain = horizontal
            ? (w.StartsRight ? 'L' : 'R')
            : (w.StartsBottom ? 'U' : 'D');
        // A serpentine walk reverses the lane-end letter, so a horizontal straight walk starting
        // at the top-left gives "URRR" and the serpentine one gives "URLR".
        var bend = w.Serpentine ? Opposite(plain) : plain;
        var span = vary;
        return new string([start, vary, bend, span]);

        // Any letter other than L, R or U maps to 'U'.
        static char Opposite(char d) => d switch { 'L' => 'R', 'R' => 'L', 'U' => 'D', _ => 'U' };
    }

    private static string BuildToolTip(GridWiring w, Func<string, string> localize)
    {
        // Which corner pixel 0 sits on — where the chain starts.
        var start = localize(w.Start switch
        {
            GridCorner.TopLeft => "GridWiringCornerTopLeft",
            GridCorner.TopRight => "GridWiringCornerTopRight",
            GridCorner.BottomLeft => "GridWiringCornerBottomLeft",
            _ => "GridWiringCornerBottomRight",
        });

        // The walk: snake or straight, along rows or columns.
        var walk = localize(w.Serpentine
            ? (w.Axis == GridAxis.Rows ? "GridWiringSnakeRows" : "GridWiringSnakeColumns")
            : (w.Axis == GridAxis.Rows ? "GridWiringStraightRows" : "GridWiringStraightColumns"));
        // The walk translation is used as a format string with the corner as {0}, so every
        // translated walk string must keep that placeholder and must not contain stray braces.
        return string.Format(walk, start);
    }
}
