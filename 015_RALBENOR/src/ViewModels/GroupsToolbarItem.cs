/*
 * Wraps a groups panel view model so a toolbar entry can expose it unchanged.
 */
namespace RALBENOR.ViewModels;

public sealed class GroupsToolbarItem
{
    private readonly GroupsPanelViewModel _panel;

    public GroupsToolbarItem(GroupsPanelViewModel panel)
    {
        _panel = panel;
    }

    public GroupsPanelViewModel Panel => _panel;
}
