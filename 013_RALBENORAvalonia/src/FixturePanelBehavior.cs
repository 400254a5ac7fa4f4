/*
 * Attaches to a FixturePanel and, while attached, sends pointer releases on the panel's Menu to
 * the panel's OnMenuPointerReleased handler.
 */
using Avalonia.Input;
using Avalonia.Xaml.Interactivity;

namespace RALBENOR.Avalonia
{
    public class FixturePanelBehavior : Behavior<FixturePanel>
    {
        protected override void OnAttached()
        {
            base.OnAttached();

            if (AssociatedObject == null)
                return;

            if (AssociatedObject.Menu == null)
                return;

            AssociatedObject.Menu.PointerReleased += AssociatedObject.OnMenuPointerReleased;
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();

            if (AssociatedObject == null)
                return;

            if (AssociatedObject.Menu == null)
                return;

            // Removes the same handler OnAttached added, so the menu stops calling into the panel
            // once the behavior is detached.
            AssociatedObject.Menu.PointerReleased -= AssociatedObject.OnMenuPointerReleased;
        }
    }
}
