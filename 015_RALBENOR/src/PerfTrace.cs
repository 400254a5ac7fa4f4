using System;
using System.Diagnostics;
using System.Reactive.Disposables;
using System.Threading;
using RALBENOR.Diagnostics;

namespace RALBENOR
{
    /// <summary>
    /// Timings of the main window's setup steps in the app log: a scope logs its duration when it
    /// is disposed, and each mark inside it logs the time since the scope began.
    /// </summary>
    internal static class PerfTrace
    {
        private static readonly AsyncLocal<(string Name, Stopwatch Watch)?> current = new();

        public static IDisposable WithScope(string name)
        {
            var outer = current.Value;
            var watch = Stopwatch.StartNew();
            current.Value = (name, watch);
            return Disposable.Create(() =>
            {
                current.Value = outer;
                StartupTrace.Logger?.LogInfo($"[perf] {name}: {watch.ElapsedMilliseconds}ms");
            });
        }

        /// <summary>
        /// Outside a scope there is no start to measure from, so nothing is logged.
        /// </summary>
        public static void Mark(string label)
        {
            if (current.Value is { } scope)
                StartupTrace.Logger?.LogInfo($"[perf] {scope.Name} +{scope.Watch.ElapsedMilliseconds}ms: {label}");
        }
    }
}
