/*
 * Holds five service references passed in through the constructor and exposes them through the
 * IAvaloniaServiceAccessor properties. Every property is getter-only, so the references are fixed
 * once the object is built.
 */
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.Tutorial;
using RALBENOR.Data;
using RALBENOR.Data.Services;

namespace RALBENOR
{
    /// <summary>
    /// The services the controls library reaches through AvaloniaServiceAccessor, taken from the
    /// app's provider once at startup.
    /// </summary>
    internal sealed class AvaloniaServiceAccessorImpl : IAvaloniaServiceAccessor
    {
        /// <summary>
        /// Stores each argument exactly as given; no argument is checked for null here.
        /// </summary>
        public AvaloniaServiceAccessorImpl(
            ITutorialService tutorialService,
            IVisibleFaderTracker visibleFaderTracker,
            IRalbenorAvaloniaFabric ralbenorAvaloniaFabric,
            IAppSettings appSettings,
            ITimingProvider timingProvider)
        {
            TutorialService = tutorialService;
            VisibleFaderTracker = visibleFaderTracker;
            RalbenorAvaloniaFabric = ralbenorAvaloniaFabric;
            AppSettings = appSettings;
            TimingProvider = timingProvider;
        }

        public ITutorialService TutorialService { get; }
        public IVisibleFaderTracker VisibleFaderTracker { get; }
        public IRalbenorAvaloniaFabric RalbenorAvaloniaFabric { get; }
        public IAppSettings AppSettings { get; }
        public ITimingProvider TimingProvider { get; }
    }
}
