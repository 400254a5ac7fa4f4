using System;
using System.Reactive;
using System.Windows.Input;
using RALBENOR.Data.Services;
using ReactiveUI;

namespace RALBENOR.ViewModels;

/// <summary>
/// Presentation model for a single <see cref="NotificationAction"/>.
/// Exposes a button-ready <see cref="ICommand"/> that invokes the
/// underlying callback and then requests that the owning notification
/// close itself, without the rest of the UI layer needing to know about
/// <see cref="NotificationAction"/> directly.
/// </summary>
public sealed class NotificationActionViewModel
{
    public string Label { get; }
    public bool IsPrimary { get; }
    public ICommand Command { get; }

    public NotificationActionViewModel(
        NotificationAction action,
        Action dismiss)
    {
        Label = action.Label;
        IsPrimary = action.IsPrimary;

        // The callback runs before dismissal, so a throwing callback leaves the notification open.
        Command = ReactiveCommand.Create(() =>
            {
                action.Callback();
                // Actions flagged KeepsOpen leave closing to the notification itself or another
                // action.
                if (!action.KeepsOpen)
                    dismiss();
            });
    }
}
