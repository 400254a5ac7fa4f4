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
        // has focus; it stays registered after this control is gone, so it checks the current
        // model.
        KeyDownEvent.AddClassHandler<TopLevel>((_, fileArgs) =>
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
    }
}
