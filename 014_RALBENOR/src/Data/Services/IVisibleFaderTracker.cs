namespace RALBENOR.Data.Services;

/// <summary>
/// Tracks which DMX addresses are on screen, so that fader traffic can be limited to those.
/// </summary>
public interface IVisibleFaderTracker
{
    /// <summary>
    /// The union of the addresses of every visible fixture.
    /// </summary>
    IReadOnlySet<int> VisibleDmxAddresses { get; }

    bool HasVisibleFaders { get; }

    int VisibleFaderCount { get; }

    /// <summary>
    /// Raised with the addresses that became visible or hidden.
    /// </summary>
    event Action<IReadOnlySet<int>>? VisibilityChanged;

    /// <summary>
    /// Adds the fixture's addresses to the visible set.
    /// </summary>
    void OnFixtureBecameVisible(Guid fixtureInstanceId, IEnumerable<int> dmxAddresses);

    /// <summary>
    /// Removes only this fixture's addresses; pinned addresses stay visible.
    /// </summary>
    void OnFixtureBecameHidden(Guid fixtureInstanceId);

    /// <summary>
    /// Replaces the whole visible set in one step instead of one fixture at a time.
    /// </summary>
    void SetVisibleFixtures(IDictionary<Guid, IReadOnlyList<int>> visibleFixtures);

    /// <summary>
    /// Empties the visible set. Pins are held through their own handles.
    /// </summary>
    void ClearAll();

    /// <summary>
    /// Keeps these addresses visible until the returned handle is disposed.
    /// </summary>
    IDisposable Pin(IReadOnlyList<int> dmxAddresses);

    // Dispositive check used by all output gates
    // (max(HasVisibleFaders, HasPins) == false -> no fader-related traffic).
    // Returns true when an address is currently on screen or held by a Pin
    // the active view has set (operator-strip / sequence-editor visible
    // fixtures). Per-channel fader routes and oscillation resolution call
    // this directly instead of gating on HasVisibleFaders first, so the on-stage
    // visible window is honoured correctly even when stale fader-bindings and oscillation exist.
    bool IsVisible(int dmxAddress);
}
