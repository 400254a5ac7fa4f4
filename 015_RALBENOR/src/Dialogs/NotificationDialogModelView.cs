using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Reactive;
using System.Reactive.Linq;
using Avalonia.Input;
using RALBENOR.Data.Services;
using RALBENOR.DependencyInjection;
using RALBENOR.Localization;
using RALBENOR.ViewModels;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using RxCommand = ReactiveUI.ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit>;

namespace RALBENOR.Dialogs;

public partial class NotificationDialogModelView : RalbenorBaseViewModel
{
    /// <summary>
    /// Handlers receive only the pressed Key, not the full key event arguments.
    /// </summary>
    public delegate void KeyDownHandler(Key e);

    public event KeyDownHandler? OnKeyDown;

    private readonly NotificationLevel _level;

    /// <summary>
    /// The [Reactive] attribute makes the source generator produce a public Title property that
    /// raises change notification; the constructor assigns through that property.
    /// </summary>
    [Reactive]
    private string _title;

    [Reactive]
    private string _outputMessage;

    [Reactive]
    private string _moreInfoUrl;

    /// <summary>
    /// Level defaults to Information when the caller omits it.
    /// </summary>
    public NotificationDialogModelView(ViewModelServices services, string title, string outputMessage, string moreInfoUrl, NotificationLevel level = NotificationLevel.Information)
        : base(services)
    {
        _level = level;
        // Null arguments become empty strings, so bound text is never null; a null moreInfoUrl
        // yields an empty MoreInfoUrl.
        Title = title ?? string.Empty;
        OutputMessage = outputMessage ?? string.Empty;
        MoreInfoUrl = moreInfoUrl ?? string.Empty;
    }

    public NotificationLevel Level => _level;

    /// <summary>
    /// Because _level is readonly and set only in the constructor, these flags never change and
    /// need no change notification.
    /// </summary>
    public bool IsInfo => _level == NotificationLevel.Information;

    public bool IsSuccess => _level == NotificationLevel.Success;

    public bool IsWarning => _level == NotificationLevel.Warning;

    public bool IsError => _level == NotificationLevel.Error;

    /// <summary>
    /// The icon comes from the same mapping used by NotificationItemViewModel.
    /// </summary>
    public string LevelIcon => NotificationItemViewModel.IconFor(_level);

    /// <summary>
    /// Opens the more-info link in the platform browser; the button is only shown when there is a link.
    /// </summary>
    [ReactiveCommand]
    private Task OpenMoreInfoAsync(string url) => Services.DialogManager.OpenUriWithPlatformBrowserAsync(url, CancellationToken.None);
}
