using System;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using RALBENOR.Utils;
using RALBENOR.ViewModels.Controls.LedMapping;

namespace RALBENOR.Pages.Controls.LedMapping;

public partial class GridArrangerControl : UserControl
{
    /// <summary>
    /// Runs the move commands for the key handler.
    /// </summary>
    private readonly IFabric fabric;

    /// <summary>
    /// The current view model.
    /// </summary>
    private GridArrangerControlViewModel? model;

    /// <summary>
    /// The registration of the key handler while this control is in the visual tree.
    /// </summary>
    private IDisposable? keyHandler;

    public GridArrangerControl()
    {
        fabric = new Fabric();
        InitializeComponent();

        DataContextChanged += (_, _) =>
        {
            // Null when the context is not a grid-arranger model, which makes the key handler
            // ignore every key.
            model = DataContext as GridArrangerControlViewModel;
        };
        
        // Class handler on TopLevel, so arrow keys reach the grid whichever control in the window
        // has focus; it is registered only while this control is in the visual tree, and it
        // checks the current model.
        AttachedToVisualTree += (_, _) => keyHandler = KeyDownEvent.AddClassHandler<TopLevel>((_, fileArgs) =>
        {
            if (model is null)
            {
                return;
            }

            ICommand? command = null;
            
            switch (fileArgs.Key)
            {
                case Key.Up:
                    command = model.MoveUpCommand;
                    break;
                case Key.Down:
                    command = model.MoveDownCommand;
                    break;
                case Key.Right:
                    command = model.MoveRightCommand;
                    break;
                case Key.Left:
                    command = model.MoveLeftCommand;
                    break;
            }

            if (command is null)
            {
                return;
            }
            
            fabric.ExecuteCommand(command);
            
            // Only arrow keys are marked handled; any other key is left for other handlers.
            fileArgs.Handled = true;
        });

        DetachedFromVisualTree += (_, _) =>
        {
            keyHandler?.Dispose();
            keyHandler = null;
        };
    }
}
