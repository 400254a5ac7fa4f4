using System;
using Avalonia;
using Avalonia.Controls;
using RALBENOR.Data.Logger;
using RALBENOR.DependencyInjection;

namespace RALBENOR
{
    /// <summary>
    /// The application-wide statics of App (main window, logger, service provider, start time),
    /// apart from the startup sequence in App.cs so the classes that read them build on their own.
    /// </summary>
    internal partial class App : Application
    {
        public static Window? MainWindow;

        private static IRalbenorLogger? _logger;
        /// <summary>
        /// Returns null until the internal setter has been called.
        /// </summary>
        public static IRalbenorLogger Logger
        {
            get => _logger;
            internal set => _logger = value;
        }

        public static IServiceProvider ServiceProvider => ServiceProviderAccessor.Provider;
        public static IServiceProvider Services => ServiceProvider;

        // Process start time (UTC).
        public static DateTimeOffset StartedAtUtc { get; private set; } = DateTimeOffset.UtcNow;
        public static DateTimeOffset StartTime => StartedAtUtc;
    }
}
