using System;
using Avalonia;
using RALBENOR.DependencyInjection;

// Not in namespace RALBENOR: a RALBENOR.Program there would hide RALBENOR.Data.Models.Program
// (the show's program record) from every RALBENOR.* namespace.
namespace RALBENOR.Desktop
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
