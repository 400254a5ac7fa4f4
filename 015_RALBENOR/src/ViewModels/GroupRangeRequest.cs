namespace RALBENOR.ViewModels;

/// <summary>
/// A shift-click on a group tile: selects the groups from the anchor to <see cref="Group"/>,
/// added to the current selection when <see cref="AddToSelection"/> is set.
/// </summary>
public sealed record GroupRangeRequest(object? Group, bool AddToSelection);
