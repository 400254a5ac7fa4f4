using System;
using System.Collections.Generic;
using System.Linq;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels.DinPixieV2;

/// <summary>
/// A line of the editor: its rows, and their visibility evaluated together. A line is visible while
/// any row on it is visible.
/// </summary>
public sealed partial class DinPixieV2LineViewModel : ReactiveObject
{
    public DinPixieV2LineViewModel(IReadOnlyList<DinPixieV2SettingRowViewModel> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        Rows = rows;
    }

    /// <summary>
    /// Same 200 default that layout lines start with.
    /// </summary>
    public double MinFieldWidth { get; init; } = 200d;

    public IReadOnlyList<DinPixieV2SettingRowViewModel> Rows { get; }

    [Reactive]
    private bool isVisible;

    [Reactive]
    private bool hasRuleAbove;

    /// <summary>
    /// Not triggered by row changes; the caller must invoke it after any row's IsVisible changes. A
    /// line with no rows becomes hidden.
    /// </summary>
    internal void RefreshVisibility()
    {
        IsVisible = Rows.Any(r => r.IsVisible);
    }
}
