/*
 * Contract that moves the UI to a tab, optionally to a named view within it.
 */
using RALBENOR.Data.Enums;

namespace RALBENOR.Data.Services;

public interface IPageNavigator
{
    void NavigateToTab(TabsType tab, string? view = null);
}
