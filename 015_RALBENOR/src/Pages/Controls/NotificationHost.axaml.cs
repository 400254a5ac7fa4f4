/*
 * Turns notifications from a service stream into on-screen toast view models, kept in one list for
 * ordinary toasts and another for SVG toasts. Initialize must run first: it subscribes, and each
 * arriving notification is localized, wrapped in a view model and added, while an optional update
 * stream keeps rewriting that item until its dismissal is requested. Dismissal marks the item as
 * leaving, collapses an ordinary toast's container height, and after a fixed delay on the time
 * scheduler removes and disposes it. A dictionary holds each item's dismiss subscription so
 * removal can end it. Listeners hear only when the combined toast count moves between zero and
 * non-zero.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using RALBENOR.Data.Services;
using RALBENOR.ViewModels;
using ReactiveUI;

namespace RALBENOR.Pages.Controls;

public partial class NotificationHost : UserControl, IDisposable
{
    /// <summary>
    /// The cap is counted from the newest toast backwards and skips items already leaving.
    /// </summary>
    private const int MaxVisibleToasts = 3;
    private const int DefaultDurationSeconds = 8;

    /// <summary>
    /// The same span drives the height transition and the timer before removal, so an item leaves
    /// the list just as its collapse finishes.
    /// </summary>
    private static readonly TimeSpan LeaveAnimationTimeSpan = TimeSpan.FromMilliseconds(280);

    private static readonly global::Avalonia.Animation.Easings.Easing LeaveAnimationEasing =
        new global::Avalonia.Animation.Easings.SplineEasing(0.4, 0, 1, 1);

    private readonly CompositeDisposable _subscriptions = new();
    private readonly ObservableCollection<NotificationItemViewModel> _toasts = new();
    private readonly ObservableCollection<NotificationItemViewModel> _svgToasts = new();
    /// <summary>
    /// Each shown item's DismissRequested subscription; the entry is removed and disposed when the
    /// item is removed.
    /// </summary>
    private readonly Dictionary<NotificationItemViewModel, IDisposable> _lifetimes = new();
    /// <summary>
    /// Replaced in Initialize; expiry timers inside the view models and the removal timers both run
    /// on it, so a test scheduler can drive them.
    /// </summary>
    private IScheduler _timeScheduler = Scheduler.Default;
    private Action? _hasToastsChanged;

    public NotificationHost()
    {
        InitializeComponent();
        NotificationList.ItemsSource = _toasts;
        SvgList.ItemsSource = _svgToasts;
    }

    public event Action? HasToastsChanged
    {
        add => _hasToastsChanged += value;
        remove => _hasToastsChanged -= value;
    }

    /// <summary>
    /// Leaving items still count, because they stay in their list until the removal timer fires.
    /// </summary>
    public bool HasToasts => _toasts.Count + _svgToasts.Count > 0;

    internal Control? ContainerFromNotification(NotificationItemViewModel notification)
    {
        return NotificationList.ContainerFromItem(notification);
    }

    internal System.Collections.Generic.IEnumerable<NotificationItemViewModel> Toasts => _toasts;

    public void Initialize(INotificationService notificationService, ILocalizationViewModel localization,
        IScheduler timeScheduler)
    {
        _timeScheduler = timeScheduler;
        // Delivery is moved to the UI thread because the collections are bound as ItemsSource and
        // must be changed there.
        notificationService.Notifications
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(notification => ShowNotification(notification, localization.Strings))
            .DisposeWith(_subscriptions);
    }

    // Translated when the matching key exists, with {N} positional args substituted.
    private static (string Title, string Message, IReadOnlyList<NotificationAction>? Actions) Localize(
        AppNotification notification, IReadOnlyDictionary<string, string> strings)
    {
        // Title, message and labels are used as lookup keys; a missing key keeps the raw text,
        // which is still formatted, so title "Saved {0}" with args ["A"] and no translation
        // becomes "Saved A".
        var title = strings.TryGetValue(notification.Title, out var translatedTitle) ? translatedTitle : notification.Title;
        var message = strings.TryGetValue(notification.Message, out var translatedMessage) ? translatedMessage : notification.Message;
        var args = notification.MessageArgs;
        message = Format(message, args);
        title = Format(title, args);

        IReadOnlyList<NotificationAction>? actions = null;
        if (notification.Actions is { Count: > 0 } sourceActions)
        {
            var localized = new List<NotificationAction>(sourceActions.Count);
            foreach (var action in sourceActions)
            {
                var label = strings.TryGetValue(action.Label, out var translatedAction) ? translatedAction : action.Label;
                // The record copy gets the localized label, formatted with the same args as the
                // title and message.
                localized.Add(action with { Label = Format(label, args) });
            }
            actions = localized;
        }
        return (title, message, actions);
    }

    private static TimeSpan GetExpiration(AppNotification notification)
    {
        return notification.Expiration ?? TimeSpan.FromSeconds(DefaultDurationSeconds);
    }

    private void ShowNotification(AppNotification notification, IReadOnlyDictionary<string, string> strings)
    {
        var (title, message, actions) = Localize(notification, strings);

        // The opening text comes from a fixed key, the same for every notification.
        var viewModel = new NotificationItemViewModel(
            title,
            message,
            notification.Level,
            GetExpiration(notification),
            actions!,
            _timeScheduler,
            svg: notification.Svg,
            openingText: strings.TryGetValue("DeviceConnectedOpening", out var opening)
                ? opening
                : null,
            icon: notification.Icon,
            actionsAlignLeft: notification.ActionsAlignLeft,
            withdrawn: notification.Withdrawn?.ObserveOn(RxApp.MainThreadScheduler));

        if (notification.Updates is { } updates)
        {
            // TakeUntil ends the updates once dismissal is requested, and the empty error handler
            // keeps a failing update stream from throwing. Each update re-reads its own
            // expiration.
            updates
                .ObserveOn(RxApp.MainThreadScheduler)
                .TakeUntil(viewModel.DismissRequested)
                .Subscribe(
                    updated =>
                    {
                        var (newTitle, newMessage, newActions) = Localize(updated, strings);
                        viewModel.Update(newTitle, newMessage, updated.Level,
                            GetExpiration(updated), newActions!, updated.Icon);
                    },
                    _ => { })
                .DisposeWith(_subscriptions);
        }

        AddNotification(viewModel);
    }

    private void AddNotification(NotificationItemViewModel viewModel)
    {
        // Captured before any list changes so RaiseVisibilityChanged can detect a crossing.
        var wasVisible = HasToasts;
        var lifetime = viewModel.DismissRequested
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => EnterDismissAnimation(viewModel));
        _lifetimes[viewModel] = lifetime;

        if (viewModel.IsSvg)
        {
            // Only one SVG toast stays active: a new one starts the leave of every SVG toast
            // already shown.
            foreach (var activeToast in _svgToasts)
            {
                EnterDismissAnimation(activeToast);
            }
            _svgToasts.Add(viewModel);
            RaiseVisibilityChanged(wasVisible);
            return;
        }

        _toasts.Add(viewModel);
        RaiseVisibilityChanged(wasVisible);

        var shownActive = 0;
        // With four active toasts, the newest three give counts 1 to 3 and the oldest reaches 4
        // and starts leaving.
        for (var index = _toasts.Count - 1; index >= 0; index--)
        {
            var toast = _toasts[index];
            if (toast.IsLeaving)
            {
                continue;
            }

            if (++shownActive > MaxVisibleToasts)
            {
                EnterDismissAnimation(toast);
            }
        }
    }

    private static string Format(string text, object[]? args)
    {
        // With no args the text is returned untouched, so literal braces survive.
        if (args == null || args.Length <= 0)
        {
            return text;
        }

        try
        {
            return string.Format(text, args);
        }
        catch (FormatException)
        {
            return text;
        }
    }

    private void EnterDismissAnimation(NotificationItemViewModel viewModel)
    {
        // This guard lets the cap loop, SVG replacement and DismissRequested all reach the same
        // item without scheduling a second removal.
        if (viewModel.IsLeaving)
        {
            return;
        }

        viewModel.IsLeaving = true;
        if (!viewModel.IsSvg)
        {
            // Collapse to zero height, then drop.
            if (NotificationList.ContainerFromItem(viewModel) is { } container)
            {
                // Pinning the current height gives the transition a numeric start, since an auto
                // height cannot be animated.
                container.Height = container.Bounds.Height;
                // Clipping stops the content from spilling out while the height shrinks.
                container.ClipToBounds = true;
                container.Transitions = new global::Avalonia.Animation.Transitions
                {
                    new global::Avalonia.Animation.DoubleTransition
                    {
                        Property = Layoutable.HeightProperty,
                        Duration = LeaveAnimationTimeSpan,
                        Easing = LeaveAnimationEasing
                    }
                };
                container.Height = 0;
            }
        }

        // The timer joins _subscriptions, so Dispose cancels pending removals.
        Observable.Timer(LeaveAnimationTimeSpan, _timeScheduler)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => RemoveNotification(viewModel))
            .DisposeWith(_subscriptions);
    }

    private void RemoveNotification(NotificationItemViewModel viewModel)
    {
        var wasVisible = HasToasts;
        // Remove returns false when the item is not an ordinary toast, so the SVG list is tried
        // next.
        if (!_toasts.Remove(viewModel))
        {
            _svgToasts.Remove(viewModel);
        }
        RemoveLifetime(viewModel);
        RaiseVisibilityChanged(wasVisible);
    }

    private void RemoveLifetime(NotificationItemViewModel viewModel)
    {
        if (_lifetimes.Remove(viewModel, out var lifetime))
        {
            lifetime.Dispose();
        }
        // The view model is disposed even when it has no lifetime entry.
        viewModel.Dispose();
    }

    private void RaiseVisibilityChanged(bool wasVisible)
    {
        // Fires only on the transition between having toasts and having none, not on every add or
        // remove.
        if (wasVisible != HasToasts)
        {
            _hasToastsChanged?.Invoke();
        }
    }

    public void Dispose()
    {
        // Subscriptions go first, so no pending timer or update can touch the collections while
        // they are being cleared.
        _subscriptions.Dispose();
        foreach (var lifetime in _lifetimes.Values)
        {
            lifetime.Dispose();
        }
        _lifetimes.Clear();
        foreach (var viewModel in _toasts)
        {
            viewModel.Dispose();
        }
        _toasts.Clear();
        foreach (var viewModel in _svgToasts)
        {
            viewModel.Dispose();
        }
        _svgToasts.Clear();
    }
}
