/*
 * Serves as the shared base for the app's view models. It exposes logging, timing, localization
 * and mode services from one ViewModelServices bundle, builds ReactiveUI commands whose thrown
 * exceptions are routed to the UI logger, and derives editability observables from the mode
 * service and configuration store. Each subscription it makes is added to one CompositeDisposable,
 * which Dispose releases. The constructor assigns the services before wiring the commands and the
 * localization subscription, because both read those fields.
 */
using System.Reactive;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using RALBENOR.DependencyInjection;
using RALBENOR.Localization;
using Projektanker.Icons.Avalonia;
using RALBENOR.Output.Exceptions;
using RALBENOR.Utils.Extensions;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using RALBENOR.Data.Models.State;
using RALBENOR.Services;
using RalvoVo.Contracts;
using RALBENOR.Models;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using RALBENOR.Data.Models;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Concurrency;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace RALBENOR.ViewModels;

public partial class RalbenorBaseViewModel : ReactiveObject, ILocalizableViewModel, IDisposable
{
    private readonly CompositeDisposable _disposables = [];
    private readonly ILocalizationViewModel _localization;
    private readonly IRalbenorLogger _uiLogger;
    private readonly ITimingProvider _timingProvider;

    [Reactive] private string _message;
    /// <summary>
    /// Starts as the localization service's Strings in the constructor, and is then replaced each
    /// time that service publishes new strings.
    /// </summary>
    [Reactive] private IReadOnlyDictionary<string, string> _localizationStrings;
    [Reactive] private bool _showDebugOptions;
    private readonly ViewModelServices _services;

    protected RalbenorBaseViewModel(ViewModelServices services)
    {
        _services = services;
        _uiLogger = services.UiLogger;
        _timingProvider = services.TimingProvider;
        _localization = services.Localization;
        LocalizationStrings = _localization.Strings;
        Message = string.Empty;
        SetupReactiveCommands();
        SubscribeToLocalizationChanges();
    }

    public ILocalizationViewModel Localization => _localization;
    public IRalbenorLogger UiLogger => _uiLogger;
    public ITimingProvider TimingProvider => _timingProvider;
    protected CompositeDisposable Disposables => _disposables;
    public ReactiveCommand<string, Unit> OpenUriCommand { get; private set; }
    protected ViewModelServices Services => _services;
    protected IObservable<bool> StructureEditable => Services.ModeService.StructureEditable;
    /// <summary>
    /// Emits true when the structure is editable or the current show state uses the shared rig
    /// layout; for example, structure false with UseSharedRigLayout true gives true. Defer reads
    /// the configuration store's Current when a subscriber attaches, not when this property is
    /// read.
    /// </summary>
    protected IObservable<bool> LedPositionsEditable => StructureEditable.CombineLatest(
        Observable.Defer(SharedRigLayoutChanged).Select(o => o.UseSharedRigLayout).DistinctUntilChanged(),
        (structureEditable, useSharedRigLayout) => structureEditable || useSharedRigLayout);
    /// <summary>
    /// ANDs a caller's can-execute stream with StructureEditable, so a command gated this way is
    /// disabled whenever the structure is locked, whatever the caller's own stream says.
    /// </summary>
    protected IObservable<bool> WhileStructureEditable(IObservable<bool> canExecute) => canExecute.CombineLatest(StructureEditable, (can, structure) => can && structure);

    /// <summary>
    /// True while the structure of the show cannot be edited.
    /// </summary>
    public bool IsLiveLocked
    {
        get
        {
            // The first read seeds the value from the synchronous IsStructureEditable flag and
            // then follows StructureEditable. The flag is set before subscribing, so a
            // notification raised during the subscription that reads this getter again cannot
            // subscribe a second time.
            if (!_isLiveLockInitialized)
            {
                _isLiveLockInitialized = true;
                _isLiveLocked = !Services.ModeService.IsStructureEditable;
                StructureEditable.Subscribe(editable => SetAndRaise(ref _isLiveLocked, !editable, nameof(IsLiveLocked))).AddToCompositeDisposable(_disposables);
            }
            return _isLiveLocked;
        }
    }

    protected void SetAndRaise<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // When the value is unchanged, nothing is raised. Otherwise the field is set and raised
        // through ReactiveUI and then raised once more directly.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;

        this.RaiseAndSetIfChanged(ref field, value, propertyName);
        RaisePropertyChangedDirect(propertyName);
    }

    protected void RaisePropertyChangedDirect(string? propertyName)
    {
        if (propertyName is null)
            return;

        ((IReactiveObject)this).RaisePropertyChanged(new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// With no UiLogger, the method returns early and no handlers are attached.
    /// ShowLoadFailedException passes none of the three filters below, so these subscriptions drop
    /// it.
    /// </summary>
    protected void LogExceptions<TParam, TResult>(ReactiveCommand<TParam, TResult> command)
    {
        Guard.IsNotNull(command);
        IRalbenorLogger? logger = UiLogger;
        if (logger is null)
            return;

        command.ThrownExceptions
            .Where(exception => exception is not TaskCanceledException
                                and not OutputDeviceIsBusyException
                                and not ShowLoadFailedException)
            .Subscribe(exception => logger.LogException(exception))
            .AddToCompositeDisposable(Disposables);
        // Cancellations are excluded from the general filter above and logged through their own
        // subscription.
        command.ThrownExceptions
            .Where(exception => exception is TaskCanceledException)
            .Subscribe(exception => logger.LogException(exception))
            .AddToCompositeDisposable(Disposables);
        // A busy output device is reported as a localized info message by
        // HandleOutputDeviceIsBusy, with the exception itself logged as well.
        command.ThrownExceptions
            .Where(exception => exception is OutputDeviceIsBusyException)
            .Select(exception => exception as OutputDeviceIsBusyException)
            .Subscribe(HandleOutputDeviceIsBusy)
            .AddToCompositeDisposable(Disposables);
    }

    private void HandleOutputDeviceIsBusy(OutputDeviceIsBusyException? exception)
    {
        string message = FindLocalizedStringOrReturnTheKey("DeviceIsBusy");
        UiLogger?.LogInfo(message);
        if (exception is not null)
            UiLogger?.LogException(exception);
    }

    public void ActivateDebugOptions(uint countOfDKeyPresses)
    {
        // The threshold is three presses. Nothing here sets ShowDebugOptions back to false.
        if (countOfDKeyPresses >= 3)
            ShowDebugOptions = true;
    }

    /// <summary>
    /// The localized string is used as a composite format, with the gesture's display text filling
    /// its first placeholder.
    /// </summary>
    protected string FormatShortcutTooltip(string key, Gesture gesture)
        => string.Format(System.Globalization.CultureInfo.CurrentCulture,
            FindLocalizedStringOrReturnTheKey(key),
            gesture.Display);

    /// <summary>
    /// Each BuildCommand/BuildReactiveCommand overload creates the command and passes it through
    /// LogExceptions. A null canExecute leaves the command always executable.
    /// </summary>
    protected ICommand BuildCommand(Func<CancellationToken, Task> task)
    {
        ReactiveCommand<Unit, Unit> command = ReactiveCommand.CreateFromTask(task);
        LogExceptions(command);
        return command;
    }

    protected ReactiveCommand<TParam, Unit> BuildReactiveCommand<TParam>(Func<TParam, CancellationToken, Task> task)
    {
        ReactiveCommand<TParam, Unit> command = ReactiveCommand.CreateFromTask(task);
        LogExceptions(command);
        return command;
    }

    protected ReactiveCommand<TParam, Unit> BuildReactiveCommand<TParam>(Func<TParam, CancellationToken, Task> task,
        IObservable<bool>? canExecute)
    {
        ReactiveCommand<TParam, Unit> command = ReactiveCommand.CreateFromTask(task, canExecute);
        LogExceptions(command);
        return command;
    }

    protected ReactiveCommand<Unit, Unit> BuildReactiveCommand(Func<CancellationToken, Task> task)
    {
        ReactiveCommand<Unit, Unit> command = ReactiveCommand.CreateFromTask(task);
        LogExceptions(command);
        return command;
    }

    protected ReactiveCommand<Unit, Unit> BuildReactiveCommand(Func<CancellationToken, Task> task, IObservable<bool>? canExecute)
    {
        ReactiveCommand<Unit, Unit> command = ReactiveCommand.CreateFromTask(task, canExecute);
        LogExceptions(command);
        return command;
    }

    protected ReactiveCommand<TParam, Unit> BuildReactiveCommand<TParam>(Action<TParam> action)
    {
        ReactiveCommand<TParam, Unit> command = ReactiveCommand.Create(action);
        LogExceptions(command);
        return command;
    }

    protected ReactiveCommand<TParam, TResult> BuildReactiveCommand<TParam, TResult>(Func<TParam, TResult> action)
    {
        ReactiveCommand<TParam, TResult> command = ReactiveCommand.Create(action);
        LogExceptions(command);
        return command;
    }

    protected ReactiveCommand<TParam, Unit> BuildReactiveCommand<TParam>(Action<TParam> action, IObservable<bool>? canExecute)
    {
        ReactiveCommand<TParam, Unit> command = ReactiveCommand.Create(action, canExecute);
        LogExceptions(command);
        return command;
    }

    protected ReactiveCommand<Unit, Unit> BuildReactiveCommand(Action action)
    {
        return BuildReactiveCommand(action, null);
    }

    protected ReactiveCommand<Unit, Unit> BuildReactiveCommand(Action action, IObservable<bool>? canExecute)
    {
        ReactiveCommand<Unit, Unit> command = ReactiveCommand.Create(action, canExecute);
        LogExceptions(command);
        return command;
    }

    protected ReadOnlyObservableCollection<LocalizedValue<T>> LocalizeAllValues<T>(bool includeEnumTypeName = true) where T : Enum
    {
        ReadOnlyObservableCollection<LocalizedValue<T>> localizations = Localization.LocalizeAllValues<T>(includeEnumTypeName);
        // If the localization service returns null or an empty list, the list is built from every
        // value of T, localizing each one through Localize and its key fallback.
        if (localizations == null || !localizations.Any())
        {
            ObservableCollection<LocalizedValue<T>> localizationCollection = [];
            foreach (T value in Enum.GetValues(typeof(T)))
            {
                LocalizedValue<T> localization = Localize(value, includeEnumTypeName);
                localizationCollection.Add(localization);
            }

            localizations = new ReadOnlyObservableCollection<LocalizedValue<T>>(localizationCollection);
        }

        return localizations;
    }

    protected LocalizedValue<T> Localize<T>(T enumValue, bool includetypeName = true) where T : Enum
    {
        LocalizedValue<T>? localization = Localization.Localize(enumValue, includetypeName);
        if (localization is null)
        {
            Type enumType = typeof(T);
            // The fallback key joins the enum type name and the value name; for example, a value
            // Live of an enum Mode gives "ModeLive", or just "Live" without the type name.
            string key = includetypeName
                ? $"{enumType.Name}{enumValue}"
                : enumValue.ToString();
            string localizedKey = FindLocalizedStringOrReturnTheKey(key);
            localization = new LocalizedValue<T>(enumValue, localizedKey);
        }

        return localization;
    }

    /// <summary>
    /// MemberNotNull lets the compiler accept the non-nullable OpenUriCommand as set once the
    /// constructor has called this method.
    /// </summary>
    [MemberNotNull(nameof(OpenUriCommand))]
    private void SetupReactiveCommands()
    {
        OpenUriCommand = ReactiveCommand.CreateFromTask<string>(OpenUriAsync);
        // This command's exceptions go straight to the logger, without the filtering that
        // LogExceptions applies.
        OpenUriCommand.ThrownExceptions.Subscribe(exception => UiLogger?.LogException(exception)).AddToCompositeDisposable(Disposables);
    }

    private void SubscribeToLocalizationChanges()
    {
        // WhenAnyValue emits the current Strings immediately. Skip(1) drops that emission because
        // the constructor has already assigned it.
        Localization.WhenAnyValue(o => o.Strings).Skip(1).Subscribe(o => LocalizationStrings = o).DisposeWith(Disposables);
    }

    private Task OpenUriAsync(string uri, CancellationToken cancellationToken)
        => _services.DialogManager.OpenUriWithPlatformBrowserAsync(uri, cancellationToken);

    public Task SetMessageAsync(string message, CancellationToken cancellationToken)
    {
        // Message is assigned on the UI thread through the timing provider, so callers on any
        // thread can await this.
        return TimingProvider.ExecuteInUIThreadAsync(() =>
        {
            Message = message;
        }, cancellationToken);
    }

    public string FindLocalizedStringOrReturnTheKey(string key) => Localization.FindLocalizedStringOrReturnTheKey(key);

    /// <summary>
    /// Disposing releases every subscription and command handler added to Disposables. Overrides
    /// should call this base method.
    /// </summary>
    public virtual void Dispose()
    {
        GC.SuppressFinalize(this);
        Disposables.Dispose();
    }

    private bool _isLiveLocked;
    private bool _isLiveLockInitialized;

    /// <summary>
    /// StartWith makes each subscriber receive the current show state at once, before any later
    /// change.
    /// </summary>
    private IObservable<ShowState> SharedRigLayoutChanged() => _services
        .ConfigurationStore.StateChanged.StartWith(_services.ConfigurationStore.Current);
}
