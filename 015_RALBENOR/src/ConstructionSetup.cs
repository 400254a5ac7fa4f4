/*
 * Extends the Avalonia app builder: it registers the Font Awesome icon provider, enables
 * ReactiveUI, and after setup makes Avalonia's scheduler ReactiveUI's main-thread scheduler.
 */
using Avalonia;
using Avalonia.ReactiveUI;
using Projektanker.Icons.Avalonia;
using Projektanker.Icons.Avalonia.FontAwesome;
using ReactiveUI;

namespace RALBENOR
{
    internal static class ConstructionSetup
    {
        public static AppBuilder Setup(this AppBuilder builder)
        {
            IconProvider.Current.Register<FontAwesomeIconProvider>();

            return builder
                .UseReactiveUI()
                .AfterSetup(_ =>
                {
                    RxApp.MainThreadScheduler = AvaloniaScheduler.Instance;
                });
        }

    }
}
