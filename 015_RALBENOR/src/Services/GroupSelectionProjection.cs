namespace RALBENOR.Services;

using RALBENOR.Data;
using RALBENOR.ViewModels.Show;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Group-selection listener: keeps the green-tint presentation of each visible group row in
/// step with the cache's group-truth. Subscribes to the cache's selection events once (no
/// per-row subscriptions); on each event it enumerates the group VMs, filters by the
/// affected-group-ID hint, and calls the <see cref="ISelectionDisplay"/> presentation setter
/// where the recomputed full-membership truth differs from the current presentation.
/// <para>
/// This is a presentation listener only. It reads the cache's group-truth
/// (<see cref="IFixturePresenterCache.IsGroupFullySelected"/>) and never toggles rows itself.
/// </para>
/// </summary>
public sealed class GroupSelectionProjection : IDisposable
{
    private readonly IFixturePresenterCache cache;
    private readonly Func<IEnumerable<IFixturesLogicalGroupViewModel>> groups;

    public GroupSelectionProjection(
        IFixturePresenterCache selection,
        Func<IEnumerable<IFixturesLogicalGroupViewModel>> groups)
    {
        cache = selection;
        this.groups = groups;
        // The handler is attached once here and removed only in Dispose; dropping Dispose keeps
        // this projection alive as long as the cache.
        cache.SelectionChanged += OnSelectionChanged;
    }

    /// <summary>(Re)applies the group-selection presentation to every live group row:
    /// each shows its recomputed cache group-truth (green tint iff fully selected).
    /// A presentation write only — does not toggle rows, does not subscribe/unsubscribe.</summary>
    public void RefreshAll() => Apply(affected: null);

    /// <summary>Refresh only the rows whose group is in the affected-group-ID hint.
    /// Group truth is recomputed via the cache for the affected groups only.</summary>
    private void OnSelectionChanged(FixtureSelectionChangedEventArgs e)
        => Apply(e.AffectedGroupIds.ToHashSet());

    /// <summary>
    /// A null affected set means every row is refreshed; an empty set refreshes none. Rows are only
    /// written when their current selection differs from the recomputed truth, so repeated events
    /// cause no redundant writes.
    /// </summary>
    private void Apply(IReadOnlySet<Guid>? affected)
    {
        // The provider is called anew on each event, so rows added or removed since construction
        // are seen without resubscribing.
        foreach (IFixturesLogicalGroupViewModel vm in groups())
        {
            // Rows outside the hint are skipped without querying the cache, so cost scales with
            // the affected groups rather than all rows.
            if (affected is not null && !affected.Contains(vm.Id))
                continue;

            bool full = cache.IsGroupFullySelected(vm.Id);
            // Rows that do not implement ISelectionDisplay are left as they are, even when their
            // state disagrees with the cache.
            if (vm.IsSelected != full
                && vm is ISelectionDisplay disp)
                disp.ShowSelected(full);
        }
    }

    public void Dispose() => cache.SelectionChanged -= OnSelectionChanged;
}
