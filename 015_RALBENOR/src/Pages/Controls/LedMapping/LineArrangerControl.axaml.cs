using System;
using RALBENOR.ViewModels.Controls.LedMapping;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace RALBENOR.Pages.Controls.LedMapping;
using System.Windows.Input;

public partial class LineArrangerControl : UserControl
{
    private LineArrangerControlViewModel _viewModel;
    private readonly IFabric _fabric=new Fabric();
    private IDisposable? _keySubscription;

    public LineArrangerControl()
    {
        InitializeComponent();

        DataContextChanged += (_, _) =>
        {
            _viewModel = DataContext as LineArrangerControlViewModel;
        };
        
        // Registered on every TopLevel with Tunnel routing, so arrow keys reach this handler
        // before the focused child (such as the number box) sees them. Setting Handled stops the
        // child from also stepping its value. It is registered while this control is in the
        // visual tree and removed when it leaves.
        AttachedToVisualTree += (_, _) => _keySubscription ??= KeyDownEvent.AddClassHandler<TopLevel>(
            (sender, args) =>
            {
                // Copied once so a DataContext change mid-handler cannot swap the view model
                // between the check and use.
                var vm = _viewModel;
                if (vm == null) return;

                var key = args.Key;
                ICommand command = key switch
                {
                    Key.Left => vm.MoveLeftCommand,
                    Key.Up => vm.MoveUpCommand,
                    Key.Right => vm.MoveRightCommand,
                    Key.Down => vm.MoveDownCommand,
                    _ => null
                };
                // Other keys stay unhandled and continue to their normal targets.
                if (command == null) return;

                _fabric.ExecuteCommand(command);
                args.Handled = true;
            },
            RoutingStrategies.Tunnel);
        DetachedFromVisualTree += (_, _) =>
        {
            _keySubscription?.Dispose();
            _keySubscription = null;
        };
    }
}
