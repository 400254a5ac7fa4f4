using System;
using Avalonia;
using Velopack;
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
            // The update manager needs the installer's hooks and locator set up before anything else.
            VelopackApp.Build().Run();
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
