using System.Collections.Generic;
using System.Threading;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using RALBENOR.Merge.Security;
using RALBENOR.Utils;
using RALBENOR.Utils.Analytics;
using Sentry;

namespace RALBENOR.Services;

/// <summary>
/// The integrity telemetry channel.
///
/// <para>
/// Fires on a poison latch. Always drops a breadcrumb and a local debug log
/// line; emits <c>integrity.check.state { detector, effect }</c> through the
/// logger only once per process and only if the user has opted in
/// (<see cref="IAppSettings.SendUsageData"/>).
/// </para>
/// </summary>
public sealed class PoisonTelemetry
{
    private readonly IAppSettings _appSettings;
    private readonly Func<IRalbenorLogger?> _loggerProvider;

    /// <summary>
    /// Whether we've fired this session. Uses
    /// <see cref="Interlocked.Exchange(ref int,int)"/> for the read-and-set
    /// so two simultaneous latches still produce exactly one emit.
    /// </summary>
    private int _fired;

    /// <param name="appSettings">Source of <see cref="IAppSettings.SendUsageData"/>.</param>
    /// <param name="loggerProvider">Telemetry logger. May return <c>null</c>.</param>
    public PoisonTelemetry(IAppSettings appSettings, Func<IRalbenorLogger?> loggerProvider)
    {
        this._appSettings = appSettings;
        this._loggerProvider = loggerProvider;
    }

    public void OnLatched(PoisonSource source, PoisonTarget target)
    {
        // Always leave a local trail.
        Breadcrumbs.Drop("System", "IntegrityLatch", $"{source}:{target}");

        // This runs before the once-only gate, so every latch is logged locally even when
        // telemetry is suppressed.
        ClaudeDebugLog.Write($"[PoisonTelemetry] LATCHED source={source} target={target}");

        // First latch wins; later latches do NOT fire again.
        if (Interlocked.Exchange(ref this._fired, 1) != 0)
        {
            return;
        }

        // Honour the user's opt-in.
        if (!this._appSettings.SendUsageData)
        {
            return;
        }

        // A logger failure here must never propagate to the caller.
        try
        {
            // The provider may return null, in which case nothing is sent. Exceptions thrown by
            // the provider itself are swallowed too.
            this._loggerProvider()?.LogInfo("integrity.check.state", new Dictionary<string, string>
            {
                ["detector"] = source.ToString(),
                ["effect"] = target.ToString()
            });
        }
        catch
        {
            // Telemetry is strictly best-effort.
        }
    }
}
