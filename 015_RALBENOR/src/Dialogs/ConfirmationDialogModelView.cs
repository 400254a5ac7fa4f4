/*
 * View model for a confirmation dialog. It holds the title, the messages, the button captions, the
 * flags and the chosen result, and ReactiveUI's [Reactive] generator turns each backing field into
 * a property that raises change notifications. The constructor sets the title and message, then
 * fills in the default Yes and Cancel captions through the same localizing setters that callers
 * can use later. Key presses are exposed to subscribers through the OnKeyDown event.
 */
using Avalonia.Input;
using Avalonia.Media;
using RALBENOR.DependencyInjection;
using RALBENOR.Utils;
using RALBENOR.ViewModels;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.Dialogs;

public partial class ConfirmationDialogModelView : RalbenorBaseViewModel
{
    public delegate void KeyDownHandler(Key e);

    public event KeyDownHandler? OnKeyDown;

    [Reactive] private string _title;
    [Reactive] private string _confirmationMessage;
    [Reactive] private string _subMessage;
    [Reactive] private string _yesButtonTitle;
    [Reactive] private string _noButtonTitle;
    [Reactive] private string _cancelButtonTitle;
    [Reactive] private bool _showNoButton;
    [Reactive] private bool _isDestructive;
    /// <summary>
    /// Nullable, so a dialog with no choice recorded yet is distinct from any DialogResult value.
    /// </summary>
    [Reactive] private DialogResult? _result;
    /// <summary>
    /// Starts true, while the other flags start false.
    /// </summary>
    [Reactive] private bool _isNoDestructive = true;
    [Reactive] private string _icon = "fa-solid fa-circle-exclamation";

    public ConfirmationDialogModelView(
        ViewModelServices services,
        string title,
        string confirmationMessage)
        : base(services)
    {
        Title = title;
        ConfirmationMessage = confirmationMessage;
        // The No caption is left null until SetNoButtonTitle is called.
        SetYesButtonTitle("Ok");
        SetCancelButtonTitle("Cancel");
    }

    public void SetYesButtonTitle(string resourceName)
    {
        // The argument is a resource key looked up through Localization, not display text.
        YesButtonTitle = Localization.FindLocalizedStringOrReturnTheKey(resourceName);
    }

    public void SetNoButtonTitle(string resourceName)
    {
        NoButtonTitle = Localization.FindLocalizedStringOrReturnTheKey(resourceName);
    }

    public void SetCancelButtonTitle(string resourceName)
    {
        CancelButtonTitle = Localization.FindLocalizedStringOrReturnTheKey(resourceName);
    }
}
