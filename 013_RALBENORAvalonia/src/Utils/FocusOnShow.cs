/*
 * Attached behavior that focuses a control each time it becomes visible and selects all text when
 * the control is a TextBox. Setting IsEnabled subscribes to the control's visibility, and the
 * subscription is kept in a private attached property so later changes can dispose it.
 */
namespace RALBENOR.Avalonia.Utils;

using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Threading;

using System;

public static class FocusOnShow
{
    public static readonly AttachedProperty<bool> IsEnabledProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("IsEnabled", typeof(FocusOnShow));

    private static readonly AttachedProperty<IDisposable?> WatchProperty =
        AvaloniaProperty.RegisterAttached<Control, IDisposable?>("Watch", typeof(FocusOnShow));

    static FocusOnShow()
    {
        IsEnabledProperty.Changed.AddClassHandler<Control>(OnIsEnabledChanged);
    }

    public static bool GetIsEnabled(Control control) => control.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(Control control, bool value) => control.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(Control control, AvaloniaPropertyChangedEventArgs e)
    {
        // Disposing the old subscription first keeps repeated toggling from stacking observers;
        // setting it to false stores null.
        control.GetValue(WatchProperty)?.Dispose();
        control.SetValue(WatchProperty, e.NewValue is bool enabled && enabled
            ? control.GetObservable(Visual.IsVisibleProperty).Subscribe(new Observer(control))
            : null);
    }

    private sealed class Observer : IObserver<bool>
    {
        private readonly Control _control;

        public Observer(Control control)
        {
            _control = control;
        }

        public void OnNext(bool visible)
        {
            if (!visible) return;
            // Posting at Input priority defers focusing until the dispatcher reaches that queue,
            // instead of focusing during the visibility change itself.
            Dispatcher.UIThread.Post(() =>
            {
                _control.Focus();
                if (_control is TextBox textBox) textBox.SelectAll();
            }, DispatcherPriority.Input);
        }
        public void OnCompleted() { }
        public void OnError(Exception error) { }
    }
}
