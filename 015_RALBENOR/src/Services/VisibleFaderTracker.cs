/*
 * Tracks which DMX addresses are on screen. Each visible fixture adds its address list, and after
 * every change the union is rebuilt into a new set under one lock. Each change works out the
 * addresses that entered or left the union. VisibilityChanged is raised with just those, after the
 * lock is released, and only when there are any. Pins are kept apart: they make IsVisible true but
 * never enter VisibleDmxAddresses or the count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using RALBENOR.Data.Services;

namespace RALBENOR.Services;

/// <summary>
/// Keeps the DMX addresses of the fixtures on screen, plus the addresses pinned by the active view,
/// so fader traffic can be limited to what the operator sees.
/// </summary>
public sealed class VisibleFaderTracker : IVisibleFaderTracker
{
    private readonly object gate = new();
    /// <summary>
    /// Address lists are copied to arrays on entry, so later changes to a caller's collection do
    /// not reach the tracker.
    /// </summary>
    private readonly Dictionary<Guid, IReadOnlyList<int>> visibleFixtures = new();
    /// <summary>
    /// A list, not a set, so pinning the same addresses twice needs both handles disposed. Each
    /// handle removes its own array by reference.
    /// </summary>
    private readonly List<IReadOnlyList<int>> pins = new();
    private IReadOnlySet<int> visibleAddresses = new HashSet<int>();

    public event Action<IReadOnlySet<int>>? VisibilityChanged;

    public IReadOnlySet<int> VisibleDmxAddresses
    {
        get { lock (gate) return visibleAddresses; }
    }

    public bool HasVisibleFaders
    {
        get { lock (gate) return visibleAddresses.Count > 0; }
    }

    public int VisibleFaderCount
    {
        get { lock (gate) return visibleAddresses.Count; }
    }

    public void OnFixtureBecameVisible(Guid fixtureInstanceId, IEnumerable<int> dmxAddresses)
    {
        ArgumentNullException.ThrowIfNull(dmxAddresses);
        IReadOnlySet<int> changed;
        lock (gate)
        {
            // Showing a fixture again replaces its addresses. An address shared by two fixtures
            // stays visible until both are hidden.
            visibleFixtures[fixtureInstanceId] = dmxAddresses.ToArray();
            changed = Rebuild();
        }
        RaiseVisibilityChanged(changed);
    }

    public void OnFixtureBecameHidden(Guid fixtureInstanceId)
    {
        // Hiding an unknown fixture skips the rebuild and raises nothing.
        IReadOnlySet<int> changed = new HashSet<int>();
        lock (gate)
        {
            if (visibleFixtures.Remove(fixtureInstanceId))
                changed = Rebuild();
        }
        RaiseVisibilityChanged(changed);
    }

    public void SetVisibleFixtures(IDictionary<Guid, IReadOnlyList<int>> fixtures)
    {
        ArgumentNullException.ThrowIfNull(fixtures);
        IReadOnlySet<int> changed;
        lock (gate)
        {
            visibleFixtures.Clear();
            foreach (KeyValuePair<Guid, IReadOnlyList<int>> pair in fixtures)
                visibleFixtures[pair.Key] = pair.Value.ToArray();
            changed = Rebuild();
        }
        RaiseVisibilityChanged(changed);
    }

    public void ClearAll()
    {
        IReadOnlySet<int> changed;
        lock (gate)
        {
            visibleFixtures.Clear();
            changed = Rebuild();
        }
        RaiseVisibilityChanged(changed);
    }

    public IDisposable Pin(IReadOnlyList<int> dmxAddresses)
    {
        ArgumentNullException.ThrowIfNull(dmxAddresses);
        // Pinning and unpinning raise no event and leave the visible count unchanged.
        IReadOnlyList<int> pinned = dmxAddresses.ToArray();
        lock (gate)
            pins.Add(pinned);
        return Disposable.Create(() =>
        {
            lock (gate)
                pins.Remove(pinned);
        });
    }

    public bool IsVisible(int dmxAddress)
    {
        lock (gate)
        {
            if (visibleAddresses.Contains(dmxAddress))
                return true;
            foreach (IReadOnlyList<int> pin in pins)
                if (pin.Contains(dmxAddress))
                    return true;
            return false;
        }
    }

    // Readers get a fresh set on every change, so a set they hold never changes under them.
    // Returns the addresses that became visible or hidden.
    private IReadOnlySet<int> Rebuild()
    {
        IReadOnlySet<int> previous = visibleAddresses;
        visibleAddresses = visibleFixtures.Values.SelectMany(a => a).ToHashSet();
        HashSet<int> changed = previous.ToHashSet();
        // For example, previous {1,2} and new {2,3} give {1,3}.
        changed.SymmetricExceptWith(visibleAddresses);
        return changed;
    }

    // Raised outside the lock, so handlers may read the tracker.
    private void RaiseVisibilityChanged(IReadOnlySet<int> changed)
    {
        if (changed.Count > 0)
            VisibilityChanged?.Invoke(changed);
    }
}
