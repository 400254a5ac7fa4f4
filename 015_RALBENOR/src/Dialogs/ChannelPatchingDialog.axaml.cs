/*
 * Dialog for editing a channel patching string. OK and Apply each close the window and then raise
 * their own event with the view model's Patching value. Cancel and Escape only close it, and Enter
 * behaves like OK. These handlers cast DataContext to ChannelPatchingModelView, which only the
 * three-argument constructor sets.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Utils;
using RALBENOR.Utils.Extensions;

namespace RALBENOR.Dialogs;

public partial class ChannelPatchingDialog : Window, IAvaloniaDialogWindowSizeWorkaround
{
    public double HardcodedHeight => 500;
    public double HardcodedWidth => 700;

    public delegate void OkPressedHandler(string patching);
    public event OkPressedHandler OkPressed;
    public delegate void ApplyPressedHandler(string patching);
    public event ApplyPressedHandler ApplyPressed;
    
    public ChannelPatchingDialog()
    {
        InitializeComponent();
        this.FixWindowPositionWorkaround();
        // Buttons are looked up by name in the loaded XAML, and any that is not found is left
        // unwired instead of throwing.
        var okButton = this.FindControl<RalbenorButton>("OkButton");
        if (okButton != null)
            okButton.Click += OkButton_Click;
        var applyButton = this.FindControl<RalbenorButton>("ApplyButton");
        if (applyButton != null)
            applyButton.Click += ApplyButton_Click;
        var cancelButton = this.FindControl<RalbenorButton>("CancelButton");
        if (cancelButton != null)
            cancelButton.Click += CancelButton_Click;
    }
    
    /// <summary>
    /// Chaining to the parameterless constructor loads the XAML and wires the buttons before the
    /// view model is attached.
    /// </summary>
    public ChannelPatchingDialog(string title, string message, string patching) : this()
    {
        var ViewModel = new ChannelPatchingModelView(title, message, patching);
        DataContext = ViewModel;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
    
    private void OkButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
        // The event is raised after Close, so subscribers get the Patching text as edited when the
        // dialog closed.
        OkPressed?.Invoke(((ChannelPatchingModelView)DataContext).Patching);
    }

    private void ApplyButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
        ApplyPressed?.Invoke(((ChannelPatchingModelView)DataContext).Patching);
    }
    
    private void CancelButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }
    
    public void keyDownEventHandler(object sender, KeyEventArgs e)
    {
        // Enter does the same as the OK button, and marking the event handled stops further key
        // processing.
        if (e.Key == Key.Enter)
        {
            this.Close();
            OkPressed?.Invoke(((ChannelPatchingModelView)DataContext).Patching);
            e.Handled = true;
            return;
        }
    
        // Escape mirrors Cancel by closing without raising any event.
        if (e.Key == Key.Escape)
        {
            this.Close();
            e.Handled = true;
        }
    }
    
}
