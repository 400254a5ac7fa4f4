using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using RALBENOR.ViewModels.Controls.LedMapping;

namespace RALBENOR.Pages.Controls.LedMapping;

public partial class CircleArrangerControl : UserControl
{
    private readonly IFabric _commandExecutor;
    private CircleArrangerControlViewModel? _viewModel;
    private IDisposable? _keySubscription;

    public CircleArrangerControl()
    {
        _commandExecutor = new Fabric();
        InitializeComponent();
        // Any other DataContext type leaves _viewModel null, and keys are then ignored.
        DataContextChanged += (_, _) => _viewModel = DataContext as CircleArrangerControlViewModel;
        // Registers a tunnelling class handler on every TopLevel, so arrow keys reach this control
        // before any focused child handles them; the handler is registered while this control
        // is in the visual tree and removed when it leaves.
        AttachedToVisualTree += (_, _) =>
            _keySubscription ??= KeyDownEvent.AddClassHandler<TopLevel>(HandleArrangerKey, RoutingStrategies.Tunnel);
        DetachedFromVisualTree += (_, _) =>
        {
            _keySubscription?.Dispose();
            _keySubscription = null;
        };
    }

    private void HandleArrangerKey(object? _, KeyEventArgs e)
    {
        if (_viewModel is null)
            return;

        var command = e.Key switch
        {
            Key.Down => _viewModel.MoveDownCommand,
            Key.Left => _viewModel.MoveLeftCommand,
            Key.Right => _viewModel.MoveRightCommand,
            Key.Up => _viewModel.MoveUpCommand,
            _ => null
        };

        if (command is null)
            return;

        _commandExecutor.ExecuteCommand(command);
        // Marks the key handled so the focused input does not also act on it.
        e.Handled = true;
    }
}
