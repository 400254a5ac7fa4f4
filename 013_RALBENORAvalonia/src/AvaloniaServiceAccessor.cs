using System;
using RALBENOR.Data;
using RALBENOR.Data.Services;

namespace RALBENOR.Avalonia
{
    /// <summary>
    /// Static ambient locator for services where DI is impractical.
    /// Throws InvalidOperationException until an instance has been set.
    /// </summary>
    public static class AvaloniaServiceAccessor
    {
        private static IAvaloniaServiceAccessor? _instance;

        public static IAvaloniaServiceAccessor Instance
        {
            // Reading Instance before it has been assigned throws, and so does every forward
            // below. The setter accepts null, which puts it back into that state.
            get => _instance ?? throw new InvalidOperationException(
                "AvaloniaServiceAccessor has not been configured. " +
                "Call AvaloniaServiceAccessor.Configure() during App initialization.");
            set => _instance = value;
        }

        // Convenience forwards so existing call sites stay terse.
        public static Tutorial.ITutorialService TutorialService => Instance.TutorialService;
        public static IVisibleFaderTracker VisibleFaderTracker => Instance.VisibleFaderTracker;
        public static IRalbenorAvaloniaFabric RalbenorAvaloniaFabric => Instance.RalbenorAvaloniaFabric;
        public static IAppSettings AppSettings => Instance.AppSettings;
        public static ITimingProvider TimingProvider => Instance.TimingProvider;
    }
}
