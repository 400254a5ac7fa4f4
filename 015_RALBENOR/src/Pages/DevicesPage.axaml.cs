using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using RALBENOR.Utils;
using RALBENOR.ViewModels;

namespace RALBENOR.Pages;

/// <summary>
/// The universe view of the patch page: the output devices, their universe bindings and the patch
/// canvas, through <see cref="DevicesPageViewModel"/> as the data context.
/// </summary>
public partial class DevicesPage : UserControl
{
    public DevicesPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A double-click on a universe cell opens that universe in the channel view; the command takes
    /// the cell's zero-based index.
    /// </summary>
    private void OnUniverseCellDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not DevicesPageViewModel vm || sender is not ListBox cells)
            return;
        // Only a double-click on a cell counts, not one on the free space around the cells.
        if ((e.Source as Visual)?.FindAncestorOfType<ListBoxItem>(includeSelf: true) is not { } cell)
            return;
        var index = cells.IndexFromContainer(cell);
        if (index < 0)
            return;
        CommandExecutor.ExecuteCommand(vm.NavigateToUniverseCommand, index);
        e.Handled = true;
    }
}
