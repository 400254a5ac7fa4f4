/*
 * Holds the bindable state of a confirmation dialog: its title, icon, message and optional
 * sub-message, a custom header and content, and the titles and flags of its yes, no and cancel
 * buttons. Every setter stores its value and raises PropertyChanged with the property name, so
 * bound views refresh. The constructor fills the button titles, falling back to localized
 * defaults. It also builds a command that copies the message to the clipboard and then shows a
 * notification.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using System.ComponentModel;
using System.Windows.Input;

namespace RALBENOR.Dialogs;

internal partial class ConfirmationDialogModelView : INotifyPropertyChanged
{
  private object _customContent;
  private bool _customContentOverlay;
  private object _customHeader;
  private string _iconPath;

  private ICommand _yesButtonCommand;
  private string _confirmationMessage;
  private string _title;
  private string _yesButtonTitle;
  private string _noButtonTitle;
  private bool _showNoButton;
  private bool _isNoDestructive;
  private string _cancelButtonTitle;
  private bool _isDestructive;


  /// <summary>
  /// Button titles that are null, empty or whitespace are replaced by the Localization entries
  /// "Yes", "No" and "Cancel". For example, a yesButton of "  " shows Localization.Strings["Yes"].
  /// These three lookups index Localization without null checks. ConfirmationMessage is not set
  /// here and has to be assigned through its property.
  /// </summary>
  public ConfirmationDialogModelView(string title, string icon, string message, string yesButton,
    string noButton, bool showNo, bool noDestructive, string cancelButton, bool isDestructive)
  {
    Title = title;
    Icon = icon;
    ShowNoButton = showNo;
    IsNoDestructive = noDestructive;
    IsDestructive = isDestructive;

    YesButtonTitle = string.IsNullOrWhiteSpace(yesButton) ? Localization.Strings["Yes"] : yesButton;
    NoButtonTitle = string.IsNullOrWhiteSpace(noButton) ? Localization.Strings["No"] : noButton;
    CancelButtonTitle = string.IsNullOrWhiteSpace(cancelButton) ? Localization.Strings["Cancel"] : cancelButton;

    CopyMessageCommand = ReactiveUI.ReactiveCommand.Create(() =>
    {
      // The clipboard write is started but not awaited. It is skipped when Window or its Clipboard
      // is null.
      this?.Window?.Clipboard?.SetTextAsync(ConfirmationMessage);

      // Any exception while building or showing the notification is swallowed, so a failed
      // notification does not fault the command. The notification body is ConfirmationMessage
      // passed through Left(1555).
      try
      {
        new ANotification($"{NotificationIcon.Validation}{Localization?.Strings?["CopiedStatus"]}: ", ConfirmationMessage.Left(1555)).Show();
      }
      catch { }
    });
  }


  /// <summary>
  /// Like every property in this class, the setter raises PropertyChanged even when the new value
  /// equals the old one, because there is no equality check.
  /// </summary>
  public object CustomContent
  {
    get => _customContent;
    set
    {
      _customContent = value;
      OnPropertyChanged(nameof(CustomContent));
    }
  }

  public bool CustomContentOverlay
  {
    get => _customContentOverlay;
    set
    {
      _customContentOverlay = value;
      OnPropertyChanged(nameof(CustomContentOverlay));
    }
  }

  public object CustomHeader
  {
    get => _customHeader;
    set
    {
      _customHeader = value;
      OnPropertyChanged(nameof(CustomHeader));
    }
  }

  public string Icon
  {
    get => _iconPath;
    set
    {
      _iconPath = value;
      OnPropertyChanged(nameof(Icon));
    }
  }

  public string Title
  {
    get => _title;
    set
    {
      _title = value;
      OnPropertyChanged(nameof(Title));
    }
  }

  public string ConfirmationMessage
  {
    get => _confirmationMessage;
    set
    {
      _confirmationMessage = value;
      OnPropertyChanged(nameof(ConfirmationMessage));
    }
  }

  public ICommand CopyMessageCommand { get; }

  internal string _subMessage;
  public string SubMessage
  {
    // A null backing value is returned as an empty string, so bindings never receive null for
    // SubMessage.
    get => _subMessage ?? "";
    set
    {
      _subMessage = value;
      OnPropertyChanged(nameof(SubMessage));
    }
  }

  public string CancelButtonTitle
  {
    get => _cancelButtonTitle;
    set
    {
      _cancelButtonTitle = value;
      OnPropertyChanged(nameof(CancelButtonTitle));
    }
  }

  public string YesButtonTitle
  {
    get => _yesButtonTitle;
    set
    {
      _yesButtonTitle = value;
      OnPropertyChanged(nameof(YesButtonTitle));
    }
  }

  public string NoButtonTitle
  {
    get => _noButtonTitle;
    set
    {
      _noButtonTitle = value;
      OnPropertyChanged(nameof(NoButtonTitle));
    }
  }

  public bool ShowNoButton
  {
    get => _showNoButton;
    set
    {
      _showNoButton = value;
      OnPropertyChanged(nameof(ShowNoButton));
    }
  }

  public bool IsNoDestructive
  {
    get => _isNoDestructive;
    set
    {
      _isNoDestructive = value;
      OnPropertyChanged(nameof(IsNoDestructive));
    }
  }

  public bool IsDestructive
  {
    get => _isDestructive;
    set
    {
      _isDestructive = value;
      OnPropertyChanged(nameof(IsDestructive));
    }
  }


  public event PropertyChangedEventHandler PropertyChanged;

  /// <summary>
  /// Called by each setter. Nothing happens when no handler is attached. Because it is virtual, a
  /// derived class can intercept every notification.
  /// </summary>
  protected virtual void OnPropertyChanged(string propertyName)
  {
    PropertyChanged?.Invoke(this, new(propertyName));
  }
}
