using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Avalonia.Threading;
using RALBENOR.Data.Services;
using ReactiveUI;

namespace RALBENOR.ViewModels;

/// <summary>
/// View model for a single notification card in the notification center.
/// Handles auto-dismiss timing (replaceable via <see cref="Update"/>), manual dismissal,
/// and exposes buttons to the view.
/// </summary>
public sealed class NotificationItemViewModel : ReactiveObject, IDisposable
{
    private readonly CompositeDisposable _subscriptions = new();
    private readonly string _openingText;
    private string _title = string.Empty;
    private string _message = string.Empty;
    private NotificationLevel _level;
    private string? _iconOverride;
    private IReadOnlyList<NotificationActionViewModel> _actions = Array.Empty<NotificationActionViewModel>();
    private readonly bool _hasActions;
    private readonly string? _svg;
    private bool _isLeaving;
    private readonly ReactiveCommand<Unit, Unit> _dismissCommand;
    private bool _isOpening;
    private readonly ReactiveCommand<Unit, Unit> _openCommand;
    private readonly IObservable<Unit> _dismissRequested;
    private readonly BehaviorSubject<TimeSpan> _timerReset;

    /// <summary>Creates a notification. Empty <paramref name="actions"/> produces no buttons.</summary>
    public NotificationItemViewModel(
        string title,
        string message,
        NotificationLevel level,
        TimeSpan expiration,
        IReadOnlyList<NotificationAction> actions,
        IScheduler timeScheduler,
        string? svg = null,
        string? openingText = null,
        Action<Action>? postAfterPaint = null,
        string? icon = null,
        bool actionsAlignLeft = false,
        // One-shot stream that dismisses this card without waiting for the timer.
        IObservable<Unit>? withdrawn = null)
    {
        _svg = svg;
        // This flag feeds ActionsAlignLeft only. HasActions is computed from Actions instead.
        _hasActions = actionsAlignLeft;
        // With no opening text given, the card shows "..." while opening.
        _openingText = openingText ?? "...";
        postAfterPaint ??= BackgroundAfterPaint;
        _dismissCommand = ReactiveCommand.Create(() => { });
        _dismissCommand.DisposeWith(_subscriptions);

        // The dismiss timer is a reactive input that can be replaced at runtime
        _timerReset = new BehaviorSubject<TimeSpan>(expiration);
        _timerReset.DisposeWith(_subscriptions);

        // Each new delay replaces the running timer through Switch, so only the most recent
        // countdown can fire. A zero delay fires on the next scheduler tick, and the stale timer
        // is dropped.
        var runAway = _timerReset
            .Select(delay => Observable.Timer(delay, timeScheduler).Select(_ => Unit.Default))
            .Switch();

        // Replayed so the one-shot subscriber (the view's slide-out animation)
        // gets the event even when it subscribes after it has already fired
        var sharedDismiss = _dismissCommand
            .Merge(runAway)
            .Merge(withdrawn ?? Observable.Never<Unit>())
            .Take(1)
            .Replay(1);
        // Connecting here starts the timer even if nobody subscribes yet. Take(1) stops the chain
        // after the first dismiss, so later clicks, timers or withdrawals emit nothing more.
        sharedDismiss.Connect().DisposeWith(_subscriptions);
        _dismissRequested = sharedDismiss;

        // Properties are set before the open command exists, so Update and the constructor share
        // one path.
        ApplyReactiveProperties(title, message, level, actions, icon);

        // One primary action makes the whole card clickable: invoke it, then dismiss.
        // postAfterPaint draws "Opening..." before the callback runs; dismiss waits
        // for the callback to finish.
        var actionList = actions ?? Array.Empty<NotificationAction>();
        // Only the first primary action is used and is captured once. Actions swapped by Update do
        // not change what the card click invokes.
        var primary = actionList.FirstOrDefault(a => a.IsPrimary);
        _openCommand = ReactiveCommand.Create(() =>
        {
            // Guards against a double click posting the primary action twice, because IsOpening is
            // never reset.
            if (IsOpening)
                return;
            IsOpening = true;
            // The card displays "Opening..." instead of the message during the animation
            this.RaisePropertyChanged(nameof(CardMessage));
            // The primary callback runs later through postAfterPaint, so this command returns
            // before the action runs.
            postAfterPaint(DismissAfterInvoke);

            void DismissAfterInvoke()
            {
                try
                {
                    // With no primary action, the open click still shows the opening text and
                    // dismisses the card.
                    primary?.Callback();
                }
                finally
                {
                    // Runs in finally so the card is dismissed even when the callback throws. The
                    // exception still propagates to whoever runs the posted callback.
                    _dismissCommand.Execute().Subscribe();
                }
            }
        });
        _openCommand.DisposeWith(_subscriptions);
    }

    /// <summary>
    /// Re-syncs the same notification while it is visible: replaces the actions and text,
    /// and every call cancels the in-flight auto-dismiss and starts a fresh countdown.
    /// </summary>
    public void Update(string title, string message, NotificationLevel level, TimeSpan expiration, IReadOnlyList<NotificationAction> actions,
        string? icon = null)
    {
        ApplyReactiveProperties(title, message, level, actions, icon);
        // Pushing the delay restarts the countdown from now, even if it equals the old value.
        _timerReset.OnNext(expiration);
    }

    public string Title { get => _title; private set => this.RaiseAndSetIfChanged(ref _title, value); }
    public string Message { get => _message; private set => this.RaiseAndSetIfChanged(ref _message, value); }
    public NotificationLevel Level { get => _level; private set => this.RaiseAndSetIfChanged(ref _level, value); }

    public IReadOnlyList<NotificationActionViewModel> Actions { get => _actions; private set => this.RaiseAndSetIfChanged(ref _actions, value); }

    /// <summary>True when the card has at least one button (the view hides the row otherwise).</summary>
    public bool HasActions => Actions.Count > 0;

    /// <summary>Primary buttons align left rather than stretching wide.</summary>
    public bool ActionsAlignLeft => _hasActions;

    public bool IsInfo => Level == NotificationLevel.Information;
    public bool IsSuccess => Level == NotificationLevel.Success;
    public bool IsWarning => Level == NotificationLevel.Warning;
    public bool IsError => Level == NotificationLevel.Error;
    public bool IsMidi => Level == NotificationLevel.Midi;

    /// <summary>The level's icon; a notification's own icon wins when set.</summary>
    public string LevelIcon => _iconOverride ?? IconFor(Level);

    public static string IconFor(NotificationLevel level) => level switch
    {
        NotificationLevel.Success => "fa-solid fa-circle-check",
        NotificationLevel.Warning => "fa-solid fa-triangle-exclamation",
        NotificationLevel.Error => "fa-solid fa-circle-exclamation",
        NotificationLevel.Midi => "fa-solid fa-sliders",
        _ => "fa-solid fa-circle-info",
    };

    /// <summary>Custom SVG effect shown instead of the level icon and progress bar.</summary>
    public string? Svg => _svg;

    public NotificationMode Mode => Svg is null ? NotificationMode.Icon : NotificationMode.Svg;
    public bool IsSvg => Mode == NotificationMode.Svg;

    /// <summary>Switches the card to its slide-out animation before it is removed.</summary>
    public bool IsLeaving { get => _isLeaving; set => this.RaiseAndSetIfChanged(ref _isLeaving, value); }

    public ReactiveCommand<Unit, Unit> DismissCommand => _dismissCommand;

    /// <summary>Set by the open click: switches the card to its "Opening..." display and
    /// defers the primary action until the UI has painted it.</summary>
    public bool IsOpening { get => _isOpening; private set => this.RaiseAndSetIfChanged(ref _isOpening, value); }

    /// <summary>What the card's message reads: "Opening..." during the click animation.</summary>
    public string CardMessage => IsOpening ? _openingText : Message;
    public ReactiveCommand<Unit, Unit> OpenCommand => _openCommand;

    /// <summary>Emits when the card is dismissed — by the user or by the auto-dismiss timer.</summary>
    public IObservable<Unit> DismissRequested => _dismissRequested;

    /// <summary>Lets the card paint first by posting the callback at background priority.</summary>
    private static void BackgroundAfterPaint(Action callback) =>
        Dispatcher.UIThread.Post(callback, DispatcherPriority.Background);

    private void ApplyReactiveProperties(string title, string message, NotificationLevel level, IReadOnlyList<NotificationAction> actions,
        string? icon)
    {
        Title = title;
        Message = message;
        _iconOverride = icon;
        Level = level;
        // A null list is treated as empty. OrderBy is stable, so primaries come first (false sorts
        // before true) and keep their given order, as do the others.
        Actions = (actions ?? Array.Empty<NotificationAction>())
            .OrderBy(a => !a.IsPrimary)
            .Select(CreateActionViewModel)
            .ToList();

        // These properties are computed from changed fields, so RaiseAndSetIfChanged on the fields
        // does not notify them. CardMessage depends on Message, and LevelIcon depends on the icon
        // override, which has no notifying setter.
        foreach (var property in new[]
                 {
                     nameof(HasActions), nameof(IsInfo), nameof(IsSuccess), nameof(IsWarning), nameof(IsError), nameof(IsMidi),
                     nameof(LevelIcon), nameof(CardMessage),
                 })
        {
            this.RaisePropertyChanged(property);
        }
    }

    /// <summary>
    /// Disposing stops the pending timer and the replay connection. After that, DismissRequested no
    /// longer emits.
    /// </summary>
    public void Dispose() => _subscriptions.Dispose();

    private NotificationActionViewModel CreateActionViewModel(NotificationAction action) =>
        new(action, () => _dismissCommand.Execute().Subscribe());
}
