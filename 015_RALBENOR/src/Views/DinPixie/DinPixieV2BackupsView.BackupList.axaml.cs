/*
 * Routes row-button clicks inside this view to commands on its DinPixieV2BackupsViewModel. The
 * constructor subscribes to three bubbling routed events. Each handler takes the view model from
 * the view's DataContext and the clicked item from the event source's DataContext, runs one
 * command with that item, and marks the event handled.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.ViewModels.DinPixieV2;
using System.Linq;

namespace RALBENOR.Views.DinPixie;

public partial class DinPixieV2BackupsView : UserControl
{
    public DinPixieV2BackupsView()
    {
        InitializeComponent();
        // These handlers sit on the view itself with Bubble routing, so they receive events raised
        // by any descendant row button.
        AddHandler(RalbenorRowButton.ClickEvent, OnTileClick, RoutingStrategies.Bubble);
        AddHandler(RalbenorRowButton.LeftClickEvent, OnSwatchLeftClick, RoutingStrategies.Bubble);
        AddHandler(RalbenorRowButton.RightClickEvent, OnSwatchRightClick, RoutingStrategies.Bubble);
    }

    private void OnTileClick(object? sender, RoutedEventArgs e)
    {
        // A click that started inside a nested RalbenorRowButton belongs to that button's own handlers,
        // so the row must not also load its backup.
        if (e.Source is Visual source && source.GetVisualAncestors().Any(x => x is RalbenorRowButton))
        {
            return;
        }

        // When the source's DataContext is not a DinPixieBackup, the click stays unhandled and
        // keeps bubbling.
        if (DataContext is DinPixieV2BackupsViewModel vm
            && e.Source is Visual v
            && v.DataContext is DinPixieBackup backup)
        {
            RalbenorButton.RunCommand(vm.LoadCommand, backup);
            e.Handled = true;
        }
    }

    private void OnSwatchLeftClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is DinPixieV2BackupsViewModel vm
            && e.Source is Visual v
            && v.DataContext is DinPixieV2SaveResult result)
        {
            RalbenorButton.RunCommand(vm.LoadSaveResultCommand, result);
            e.Handled = true;
        }
    }

    private void OnSwatchRightClick(object? sender, RoutedEventArgs e)
    {
        // This check matches the left-click handler, but a right click downloads the result
        // instead of loading it.
        if (DataContext is DinPixieV2BackupsViewModel vm
            && e.Source is Visual v
            && v.DataContext is DinPixieV2SaveResult result)
        {
            RalbenorButton.RunCommand(vm.DownloadSaveResultCommand, result);
            e.Handled = true;
        }
    }
}
