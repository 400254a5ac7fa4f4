namespace RALBENOR.ViewModels.DinPixieV2;

using System;
using System.Collections.Generic;
using System.Linq;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

/// <summary>
/// One band of the device page: a heading over the lines assigned to it.
/// Whether the band shows is derived from its lines.
/// </summary>
public sealed partial class DinPixieV2SectionViewModel : ReactiveObject
{
    private readonly DinPixieV2LayoutSection _layout;
    private readonly IReadOnlyList<DinPixieV2LineViewModel> _lines;
    private readonly DinPixieV2UniverseRunViewModel? _universes;
    private readonly DinPixieV2SettingRowViewModel? _markerRow;
    private readonly IReadOnlyList<DinPixieV2SettingRowViewModel> _rows;

    /// <summary>
    /// The heading shown over the band, when it has one.
    /// </summary>
    [Reactive]
    private string? _title;

    /// <summary>
    /// Whether the band shows at all.
    /// </summary>
    [Reactive]
    private bool _isVisible;

    /// <summary>Initializes a new instance of the <see cref="DinPixieV2SectionViewModel"/> class.</summary>
    public DinPixieV2SectionViewModel(
        DinPixieV2LayoutSection layout,
        string? title,
        IReadOnlyList<DinPixieV2LineViewModel> lines,
        DinPixieV2UniverseRunViewModel? universes = null)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(lines);
        _layout = layout;
        _title = title;
        _lines = lines;
        _universes = universes;
        // Rows are flattened once at construction in line order, so lines that gain or lose rows
        // later are not reflected here.
        _rows = lines.SelectMany(line => line.Rows).ToList();
        // The marker is the first unlabelled row that is not a toggle; null when every row is
        // labelled or a toggle.
        _markerRow = _rows.FirstOrDefault(row => !row.ShowsLabel && row.Kind != DinPixieV2RowKind.Toggle);
    }

    /// <summary>Gets the declarative definition this band was built from.</summary>
    public DinPixieV2LayoutSection Layout => _layout;

    /// <summary>Gets the lines shown under the band, top to bottom.</summary>
    public IReadOnlyList<DinPixieV2LineViewModel> Lines => _lines;

    /// <summary>
    /// Gets the universe/output editor, present only on the band that owns it.
    /// </summary>
    public DinPixieV2UniverseRunViewModel? Universes => _universes;

    /// <summary>Gets the row acting as this band's marker column, or <see langword="null"/> when it has none.</summary>
    public DinPixieV2SettingRowViewModel? MarkerRow => _markerRow;

    /// <summary>Gets the controls the band carries, in order, so a pass can act on each.</summary>
    public IReadOnlyList<DinPixieV2SettingRowViewModel> Rows => _rows;

    /// <summary>Gets a value indicating whether the band belongs to the advanced group.</summary>
    public bool IsAdvanced => Layout.IsAdvanced;

    internal void UpdateRuleStates()
    {
        // The rule goes above each line that has a visible line somewhere before it, so the first
        // visible line never gets one and hidden lines do not count.
        var ruleAbove = false;
        foreach (var line in _lines)
        {
            // Visibility is refreshed before it is read, so the flag accumulated below reflects
            // the current state of each line.
            line.UpdateVisibility();
            line.HasRuleAbove = ruleAbove;
            ruleAbove |= line.IsVisible;
        }

        // The band shows only when at least one of its lines is visible; with no lines it always
        // hides.
        IsVisible = ruleAbove;
    }
}
