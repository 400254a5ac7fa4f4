using System;

namespace RALBENOR.Merge.Analytics;

/// <summary>
/// Zero-overhead analytics collector, used when no metrics are wanted.
/// All callbacks are empty no-op calls.
/// </summary>
/// <remarks>
/// Empty bodies produce zero allocations; the timing methods hand out a shared
/// stateless scope.
/// </remarks>
public sealed class NullFrameMetricsCollector : IFrameMetricsCollector
{
    /// <summary>
    /// The private constructor forces every caller to use the shared Instance.
    /// </summary>
    private NullFrameMetricsCollector() { }

    /// <summary>Singleton — no per-call state, so all consumers share the same instance.</summary>
    public static readonly NullFrameMetricsCollector Instance = new();

    /// <inheritdoc/>
    public void OnFrameStart(double targetFps, double actualFps, double frameTimeMs) { }
    /// <inheritdoc/>
    public IDisposable TimeContributor(string contributorName) => NullTimingScope.Instance2;
    /// <inheritdoc/>
    public IDisposable TimeFramePhase(string phaseName) => NullTimingScope.Instance2;
    /// <inheritdoc/>
    public void OnLateFrame() { }
    /// <inheritdoc/>
    public void OnFrameComplete(double frameTimeMs, bool wasLate) { }

    /// <summary>Private stateless <see cref="IDisposable"/>; a single shared instance.</summary>
    private sealed class NullTimingScope : IDisposable
    {
        private NullTimingScope() { }

        /// <summary>
        /// This instance is shared by both timing methods. Dispose is empty, so there is no state
        /// that could be released twice.
        /// </summary>
        public static readonly NullTimingScope Instance2 = new();
        public void Dispose() { }
    }
}
