/*
 * Shows a fixed 500-by-500 window for managing a show. The window's data context is a
 * ManageShowModelView built from resolved services, the title, the manager and the window itself.
 * Loading the markup wires the close button and lets the top bar drag the window.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.DependencyInjection;
using RALBENOR.Models;
using RALBENOR.Utils;
using Microsoft.Extensions.DependencyInjection;

namespace RALBENOR.Dialogs;


public partial class ManageShowDialog: Window, IAvaloniaDialogWindowSizeWorkaround
{
    public double HardcodedHeight => 500;
    public double HardcodedWidth => 500;
    
    public ManageShowDialog()
    {
        InitializeComponent();
        
        this.FixWindowPositionWorkaround();
    }
    
    /// <summary>
    /// Chains to the parameterless constructor so the markup is loaded before DataContext is set.
    /// </summary>
    public ManageShowDialog(string title, IShowManager manager) : this()
    {
        var viewModelServices = App.Services.GetRequiredService<ViewModelServices>();
        DataContext = new ManageShowModelView(viewModelServices, title, manager, this);
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
        var closeButton = this.FindControl<RalbenorButton>("CloseButton")!;
        closeButton.Click += CloseIconButtonClicked;
        
        var topBar = this.FindControl<Control>("TopBar");
        if (topBar != null)
        {
            topBar.PointerPressed += TopBar_OnPointerPressed;
        }
    }
    
    /// <summary>
    /// Escape and Return both just close; other keys stay unhandled and keep routing.
    /// </summary>
    public void keyDownEventHandler(Object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
        else if (e.Key == Key.Return)
        {
            Close();
            e.Handled = true;
        }
        
    }
    
    private void CloseIconButtonClicked(object? a, RoutedEventArgs b)
    {
        Close();
    }
    
    private void TopBar_OnPointerPressed(object? a, PointerPressedEventArgs b)
    {
        // Only a left-button press starts the drag.
        if (b.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(b);
        }
    }

    public delegate void LoadPressedHandler(string show);
}
