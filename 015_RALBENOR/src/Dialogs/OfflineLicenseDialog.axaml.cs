/*
 * Code-behind for a fixed-size dialog window that loads its XAML and closes from a button or the
 * keyboard, with Enter first running the view model's license update command.
 */
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;
using RALBENOR.Utils;
using RALBENOR.Utils.Extensions;
using RALBENOR.ViewModels;

namespace RALBENOR.Dialogs;

public partial class OfflineLicenseDialog  : ReactiveWindow<OfflineLicenseDialogViewModel>, IAvaloniaDialogWindowSizeWorkaround
{
    public double HardcodedHeight { get; } = 114;
    public double HardcodedWidth { get; } = 115;

    public OfflineLicenseDialog()
    {
        this.InitializeComponent();
        this.FixWindowPositionWorkaround();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
    
    public void CloseButtonClicked(object sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close();
        // The view model is disposed after the window closes, and the `!` assumes one was
        // assigned.
        ViewModel!.Dispose();
    }
    
    public void KeyDownEventHandler(object? sender, global::Avalonia.Input.KeyEventArgs e)
    {
        switch (e.Key)
        {
            case global::Avalonia.Input.Key.Enter:
                // Marking the key handled stops it routing further; Escape closes without running
                // the command or disposing.
                CommandExecutor.ExecuteCommand(ViewModel!.UpdateLicenseCommand);
                e.Handled = true;
                Close();
                break;
            case global::Avalonia.Input.Key.Escape:
                Close();
                e.Handled = true;
                break;
        }
    }
}
