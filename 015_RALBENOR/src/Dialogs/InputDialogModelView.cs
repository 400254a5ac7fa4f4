/*
 * View model for a text-input dialog: the constructor stores the title, message, tip and text box,
 * sets the OK caption through localization, and wires an Enter command that raises OnKeyDown. Tip
 * and OkButtonTitle are generated from the [Reactive] fields, while the other properties notify by
 * hand.
 */
using System.Reactive;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.DependencyInjection;
using RALBENOR.Localization;
using RALBENOR.ViewModels;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.Dialogs;

public partial class InputDialogModelView : RalbenorBaseViewModel
{
    public InputDialogModelView(
        ViewModelServices services,
        string             title,
        string             inputMessage,
        string             tip,
        RalbenorTextBox         inputTextBox,
        string             okButtonText = "Create") : base(services)
    {
        Title = title;
        InputMessage = inputMessage;
        Tip = tip;
        InputTextBox = inputTextBox;
        // okButtonText is used as a resource key; when no localized string matches, the key
        // itself, such as "Create", becomes the caption.
        SetOkButtonTitle(okButtonText);

        // The key arguments are discarded, so subscribers always receive Key.Enter, and nothing
        // happens when none are attached.
        _enterPressedCommand = ReactiveUI.ReactiveCommand.Create((KeyEventArgs _) => OnKeyDown?.Invoke(Key.Enter));

        // This is posted to the dispatcher and not awaited, so focus and selection run after the
        // constructor has returned.
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            InputTextBox.Focus();
            InputTextBox.SelectAll();
        });
    }

    public string Title
    {
        get => _title;
        set => this.RaiseAndSetIfChanged(ref _title, value);
    }

    public string InputMessage
    {
        get => _inputMessage;
        set => this.RaiseAndSetIfChanged(ref _inputMessage, value);
    }

    public RalbenorTextBox InputTextBox
    {
        get => _inputTextBox;
        set => this.RaiseAndSetIfChanged(ref _inputTextBox, value);
    }

    public ReactiveCommand<KeyEventArgs, Unit> EnterPressedCommand => _enterPressedCommand;

    public void SetOkButtonTitle(string resourceName) =>
        OkButtonTitle = Localization.FindLocalizedStringOrReturnTheKey(resourceName);

    public event KeyDownHandler OnKeyDown;

    public delegate void KeyDownHandler(Key e);

    private string _inputMessage  = string.Empty;
    private string _title         = string.Empty;
    [Reactive]
    private string _tip           = string.Empty;
    [Reactive]
    private string _okButtonTitle = string.Empty;
    private RalbenorTextBox     _inputTextBox;

    private readonly ReactiveUI.ReactiveCommand<KeyEventArgs, Unit> _enterPressedCommand;
}
