/*
 * Declares what a node browser exposes: a fixture browser, a display mode that can be switched
 * left or right with enabled flags, a name filter, the selected node at each level, the list's
 * selection mode and a selection manager. The loader variant adds a nodes loader and a command for
 * updating bindings.
 */
using System.Windows.Input;
using Avalonia.Controls;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.Selection;
using RALBENOR.Utils.Patch;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Models;

namespace RALBENOR.Models;

/// <summary>
/// Adds loading and binding updates to the browser contract, so one provider serves both.
/// </summary>
public interface INodeBrowserLoaderProvider :
    INodeBrowserProvider
{
    INodesLoader GetNodesLoader();

    ICommand UpdateBindingsCommand { get; }
}

public interface INodeBrowserProvider
{
    IFixtureBrowserViewModel FixtureBrowser { get; set; }

    string DisplayModeTitle { get; set; }

    string SearchTitle { get; set; }
    string SearchToolTip { get; set; }

    FixturesControlDisplayMode CurrentDisplayMode { get; set; }

    string NameFilter { get; set; }

    bool IsSwitchDisplayModeLeftEnabled { get; set; }
    bool IsSwitchDisplayModeRightEnabled { get; set; }

    Node SelectedNode { get; set; }

    Node SelectedLightNode { get; set; }
    Node SelectedManufactureNode { get; set; }
    Node SelectedModeNode { get; set; }
    SelectionMode ListBoxSelectionMode { get; set; }

    ICommand SwitchDisplayModeLeft { get; set; }
    ICommand SwitchDisplayModeRight { get; set; }

    ISelectionManager SelectionManager { get; }
}
