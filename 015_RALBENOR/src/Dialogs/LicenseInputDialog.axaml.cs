/*
 * Collects an email, password and voucher for a license in a dialog window whose fields are bound
 * to a view model. The title constructors build that model and hand it the email and voucher text
 * boxes found when the markup loads. The OK button or Enter reads the three values from the model,
 * passes them to OkPressed subscribers and closes. The Cancel button raises CancelPressed before
 * closing, while Escape closes without raising it.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.DependencyInjection;
using RALBENOR.Utils;
using RALBENOR.Utils.Extensions;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace RALBENOR.Dialogs;

public partial class LicenseInputDialog : Window, IAvaloniaDialogWindowSizeWorkaround
{
    private RalbenorTextBox _inputEmail;
    private RalbenorTextBox _inputVoucher;

    public delegate void OkPressedHandler(string inputEmail, string password, string licenseId);
    private OkPressedHandler? okPressed;

    public delegate void CancelPressedHandler();
    private CancelPressedHandler? cancelPressed;

    /// <summary>
    /// Fixed size in pixels that the window reports through its size workaround interface.
    /// </summary>
    public double HardcodedHeight => 345;
    public double HardcodedWidth => 460;

    public LicenseInputDialog()
    {
        InitializeComponent();
        this.FixWindowPositionWorkaround();
    }

    public LicenseInputDialog(string title) : this()
    {
        ViewModelServices viewModelServices = App.Services.GetRequiredService<ViewModelServices>();

        // The this() call runs InitializeComponent first, so both text box fields are already set
        // here.
        DataContext = new LicenseInputDialogModelView(viewModelServices, title, string.Empty, string.Empty, _inputEmail, _inputVoucher);
    }

    public LicenseInputDialog(string title, string inputEmail, string inputVoucher) : this()
    {
        ViewModelServices viewModelServices = App.Services.GetRequiredService<ViewModelServices>();

        DataContext = new LicenseInputDialogModelView(viewModelServices, title, inputEmail, inputVoucher, _inputEmail, _inputVoucher);
    }

    public void keyDownEventHandler(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            InvokeOkPressed();
        } 
        else if (e.Key == Key.Escape) 
        { 
            Close(); 
        }
    }

    public event OkPressedHandler OkPressed
    {
        add
        {
            okPressed += value;
        }
        remove
        {
            okPressed -= value;
        }
    }

    public event CancelPressedHandler CancelPressed
    {
        add
        {
            cancelPressed += value;
        }
        remove
        {
            cancelPressed -= value;
        }
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
        this.FindControl<RalbenorButton>("OkButton").Click += OkButton_Click;
        this.FindControl<RalbenorButton>("CancelButton").Click += CancelButton_Click;
        _inputEmail = this.FindControl<RalbenorTextBox>("EmailTextBox");
        _inputVoucher = this.FindControl<RalbenorTextBox>("VoucherTextBox");
    }

    private void OkButton_Click(object? sender, RoutedEventArgs e)
    {
        InvokeOkPressed();
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e)
    {
        cancelPressed?.Invoke();

        Close();
    }

    private void InvokeOkPressed()
    {
        // Needs a title constructor to have run, since only those set DataContext to this view
        // model.
        LicenseInputDialogModelView viewModel = (LicenseInputDialogModelView)DataContext;
        // The voucher goes into the licenseId parameter, and handlers run before the window
        // closes.
        okPressed?.Invoke(viewModel.InputEmail, viewModel.Password, viewModel.InputVoucher);

        Close();
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);

        // Focuses the email field when the window opens so typing can start there.
        _inputEmail.Focus(NavigationMethod.Unspecified);
    }
}
