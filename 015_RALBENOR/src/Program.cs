using System;
using Avalonia;
using RALBENOR.DependencyInjection;

namespace RALBENOR
{
    /// <summary>
    /// Process entry: crash reporting first, then the service provider, then Avalonia with App on
    /// the classic desktop lifetime.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            App.EarlyInitSentry();
            ServiceProviderAccessor.Provider = ServiceRegistration.Build();
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }

        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .Setup();
    }
}
