using System;
using System.Collections.Generic;
using System.Linq;
using RALBENOR.Data.Services;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Utils;

/// <summary>
/// Extension methods for IVisibleFaderTracker to simplify integration with UI components.
/// </summary>
public static class VisibleFaderTrackerExtensions
{
    /// <summary>
    /// Updates the tracker with all fixtures currently visible in the UI.
    /// Call this when the UI updates its fixture list.
    /// </summary>
    public static void UpdateFromFixtureList(
        this IVisibleFaderTracker tracker,
        IReadOnlyList<FixturePresenter> fixtures,
        int maxFixtures = 100)
    {
        // An empty list clears the tracker instead of setting an empty map.
        if (fixtures.Count == 0)
        {
            tracker.ClearAll();
            return;
        }

        // Only the first maxFixtures entries are reported; with 150 fixtures and the default,
        // fixtures 100 onward are left out.
        var fixturesToProcess = System.Math.Min(fixtures.Count, maxFixtures);

        var fixtureMap = new Dictionary<Guid, IReadOnlyList<int>>();
        for (int i = 0; i < fixturesToProcess; i++)
        {
            var fixture = fixtures[i];
            var addresses = fixture.Faders.Select(static f => f.DmxAddress).ToList();
            // A duplicate InstanceId keeps the fader addresses of its last occurrence.
            fixtureMap[fixture.InstanceId] = addresses;
        }

        tracker.SetVisibleFixtures(fixtureMap);
    }

    /// <summary>
    /// Adds a single fixture to the visible tracking.
    /// Call this when a fixture becomes visible (e.g., scrolled into view).
    /// </summary>
    public static void AddFixture(this IVisibleFaderTracker tracker, FixturePresenter fixture)
    {
        // The sequence is deferred and is only enumerated by the tracker.
        var addresses = fixture.Faders.Select(static f => f.DmxAddress);
        tracker.OnFixtureBecameVisible(fixture.InstanceId, addresses);
    }

    /// <summary>
    /// Removes a single fixture from visible tracking.
    /// Call this when a fixture becomes hidden (e.g., scrolled out of view).
    /// </summary>
    public static void RemoveFixture(this IVisibleFaderTracker tracker, FixturePresenter fixture)
    {
        tracker.OnFixtureBecameHidden(fixture.InstanceId);
    }
}
