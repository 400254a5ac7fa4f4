/*
 * Stops right-button presses inside the ListBox from changing its selection, so the selected items
 * stay as they are.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Xaml.Interactivity;

namespace RALBENOR.Behaviors
{
    public sealed class RightClickKeepsSelectionBehavior : Behavior<ListBox>
    {
        protected override void OnAttached()
        {
            base.OnAttached();

            // The handler is registered for the tunnel phase so it runs before the list items' own
            // press handling; marking the event handled keeps ordinary handlers from receiving it.
            AssociatedObject?.AddHandler(
                InputElement.PointerPressedEvent,
                OnPointerPressed,
                RoutingStrategies.Tunnel);
        }

        protected override void OnDetaching()
        {
            AssociatedObject?.RemoveHandler(
                InputElement.PointerPressedEvent,
                OnPointerPressed);

            base.OnDetaching();
        }

        private static void OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (sender is not Visual source)
                return;

            var point = e.GetCurrentPoint(source);

            if (point.Properties.IsRightButtonPressed)
            {
                e.Handled = true;
            }
        }
    }
}
