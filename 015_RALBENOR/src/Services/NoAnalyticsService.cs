using System.Collections.Generic;
using System.Threading.Tasks;
using RalvoVo.Contracts.Analytics;

namespace RALBENOR.Services;

/// <summary>
/// <see cref="IAnalyticsService"/> sink that sends nothing. Every call is a no-op.
/// </summary>
internal sealed class NoAnalyticsService : IAnalyticsService
{
  /// <summary>
  /// Arguments are ignored, so callers may pass null properties or insert ids.
  /// </summary>
  public void Track(AnalyticsEventDef evt, System.Collections.Generic.Dictionary<string, object> props = null,
    string insertId = null) { }

  public void Identify(System.Collections.Generic.Dictionary<string, object> props = null) { }

  /// <summary>
  /// Completes at once so shutdown never waits on this sink.
  /// </summary>
  public Task ShutdownAsync() => Task.CompletedTask;
}
