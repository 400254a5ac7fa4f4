namespace RALBENOR.Data.ViewModels.Show;

/// <summary>
/// Event args for fixture selection change.
/// </summary>
/// <param name="SelectionMode">How to apply selected fixture Ids to current selection State.</param>
public sealed record FixtureSelectionEventArgs(SelectionMode SelectionMode);
