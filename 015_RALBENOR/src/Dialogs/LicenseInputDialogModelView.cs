/*
 * Holds the license dialog's title, email, password and voucher text and its two text boxes as
 * reactive properties set through generated setters. The enter command ignores its key event and
 * raises Enter to OnKeyDown subscribers.
 */
using System.Reactive;
using Avalonia.Input;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.DependencyInjection;
using RALBENOR.ViewModels;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.Dialogs;

public partial class LicenseInputDialogModelView : RalbenorBaseViewModel
{
    /// <summary>
    /// Backing delegate for the custom event accessors; it stays null until a handler is added.
    /// </summary>
    private KeyDownHandler? _onKeyDown = null;
    public delegate void KeyDownHandler(Key e);
    
    public event KeyDownHandler? OnKeyDown
    {
        add => _onKeyDown += value;
        remove => _onKeyDown -= value;
    }

    [Reactive] private string? _title;
    [Reactive] private string? _inputEmail;
    /// <summary>
    /// Starts empty rather than null, and the constructor never sets it.
    /// </summary>
    [Reactive] private string? _password = string.Empty;
    [Reactive] private string? _inputVoucher;
    
    [Reactive] private RalbenorTextBox? _emailTextBox;
    [Reactive] private RalbenorTextBox? _voucherTextBox;
    
    private ReactiveCommand<KeyEventArgs, Unit> _enterPressedCommand;
    
    public LicenseInputDialogModelView(ViewModelServices services, string title, string inputEmail, string inputVoucher, RalbenorTextBox emailTextBox, RalbenorTextBox voucherTextBox) : 
        base(services)
    {
        Title = title;
        InputEmail = inputEmail;
        InputVoucher = inputVoucher;
        EmailTextBox = emailTextBox;
        VoucherTextBox = voucherTextBox;

        // The KeyEventArgs argument is discarded, so subscribers always receive Key.Enter whatever
        // event ran the command.
        EnterPressedCommand = ReactiveCommand.Create<KeyEventArgs>(_ =>
        {
            // With no subscriber the null-conditional call does nothing.
            _onKeyDown?.Invoke(Key.Enter);
        });
    }
    
    public ReactiveCommand<KeyEventArgs, Unit> EnterPressedCommand
    {
        get => _enterPressedCommand;
        set => _enterPressedCommand = value;
    }
}
