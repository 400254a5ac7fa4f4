using System.Collections.Generic;
using System.Linq;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show
{
  /// <summary>
  /// Replace the live oscillator scenario wholesale.
  /// </summary>
  public sealed record SetLiveOscillator(OscillatorState State) : IPerformanceShowMutation
  {
    public string Description => "Set live oscillator";
    /// <summary>
    /// Empty Touches: these mutations change live automation only, not any attribute key.
    /// </summary>
    public IEnumerable<AttributeKey> Touches => Enumerable.Empty<AttributeKey>();
    /// <summary>
    /// Returns a new state and leaves the input untouched; the whole live oscillator scenario is
    /// swapped for this.State.
    /// </summary>
    public ShowState Apply(ShowState s)
      => s.WithLiveAutomation(s.LiveAutomation.WithOscillator(this.State));
  }

  /// <summary>
  /// Remove a single un-committed oscillator from the live scenario.
  /// </summary>
  public sealed record RemoveLiveOscillator(System.Guid OscillatorId) : IPerformanceShowMutation
  {
    public string Description => "Remove live oscillator";
    public IEnumerable<AttributeKey> Touches => Enumerable.Empty<AttributeKey>();
    public ShowState Apply(ShowState s)
      => s.WithLiveAutomation(s.LiveAutomation.WithOscillatorRemoved(this.OscillatorId));
  }

  /// <summary>
  /// Clear the un-committed delta for the listed fader Guids.
  /// </summary>
  public sealed record ClearLiveAutomationForFaders(IReadOnlyCollection<System.Guid> FaderIds) : IPerformanceShowMutation
  {
    /// <summary>
    /// The count is taken when the description is read, so it reflects the collection as it is at
    /// that moment.
    /// </summary>
    public string Description => $"Clear live automation on {FaderIds.Count} fader(s)";
    public IEnumerable<AttributeKey> Touches => Enumerable.Empty<AttributeKey>();
    public ShowState Apply(ShowState s)
      => s.WithLiveAutomation(s.LiveAutomation.WithFadersCleared(this.FaderIds));
  }

  /// <summary>
  /// Clear the live oscillators, given the committed oscillator Guids.
  /// </summary>
  public sealed record ClearLiveOscillators(IReadOnlyCollection<System.Guid> CommittedOscillatorIds) : IPerformanceShowMutation
  {
    public string Description => "Clear live oscillators";
    public IEnumerable<AttributeKey> Touches => Enumerable.Empty<AttributeKey>();
    /// <summary>
    /// The committed Guids are passed through so the live automation itself decides which
    /// oscillators to keep or drop.
    /// </summary>
    public ShowState Apply(ShowState s)
      => s.WithLiveAutomation(s.LiveAutomation.WithOscillatorsCleared(this.CommittedOscillatorIds));
  }
}
