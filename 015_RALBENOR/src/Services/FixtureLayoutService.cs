using System.Collections.ObjectModel;
using System.Reactive.Concurrency;
using RALBENOR.Avalonia;
using RALBENOR.Data.Models;
using RALBENOR.Data.Mapping;
using RALBENOR.Data.Services;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Services;

/// <summary>
/// The concrete <see cref="IFixtureLayoutService"/>. A <see cref="IFixturePresenterCache.Changed"/>
/// schedules a rebuild on the UI scheduler; a viewport resize or the LED-mapped-channel
/// toggle rebuilds the rows directly.
/// Rows whose fixtures are unchanged keep their view model; changed positions get a fresh one.
/// </summary>
public sealed class FixtureLayoutService : IFixtureLayoutService, IDisposable
{
    private readonly IFixturePresenterCache presenterCache;
    private readonly IScheduler uiScheduler;

    private readonly ObservableCollection<IFixtureRowViewModel> rows = new();
    private readonly ReadOnlyObservableCollection<IFixtureRowViewModel> rowsView;

    private double viewportWidth;
    private bool hideLedMappedChannels;
    private int refreshQueued;
    private bool disposed;

    public FixtureLayoutService(IFixturePresenterCache presenterCache, IScheduler uiScheduler)
    {
        this.presenterCache = presenterCache;
        this.uiScheduler = uiScheduler;
        this.rowsView = new ReadOnlyObservableCollection<IFixtureRowViewModel>(this.rows);
        this.presenterCache.Changed += this.OnCacheChanged;
    }

    public ReadOnlyObservableCollection<IFixtureRowViewModel> Rows => this.rowsView;

    public void UpdateViewportWidth(double width)
    {
        // An unchanged width skips the rebuild, so repeated resize events with the same width cost
        // nothing.
        if (this.disposed || width.Equals(this.viewportWidth))
        {
            return;
        }

        this.viewportWidth = width;
        RebuildRows();
    }

    public void UpdateHideLedMapped(bool hide)
    {
        if (this.disposed || this.hideLedMappedChannels == hide)
        {
            return;
        }

        this.hideLedMappedChannels = hide;
        RebuildRows();
    }

    public bool IsHidden(Guid fixtureId)
    {
        // A fixture unknown to the cache is reported as not hidden.
        return this.presenterCache.Presenters.TryGetValue(fixtureId, out FixturePresenter? presenter) && !IsVisible(presenter);
    }

    #region Private helpers

    /// <summary>
    /// Coalesces rapid cache changes into one scheduled pass: a Change-All save can
    /// raise many notifications. <see cref="Refresh"/> clears the flag first.
    /// </summary>
    private void OnCacheChanged()
    {
        // Only the first change since the last refresh schedules a pass; later ones see the flag
        // at 1 and return.
        if (Interlocked.Exchange(ref this.refreshQueued, 1) == 1)
        {
            return;
        }

        this.uiScheduler.Schedule(this.Refresh);
    }

    private void Refresh()
    {
        // Clearing the flag before rebuilding lets a change raised during the rebuild schedule
        // another pass instead of being lost.
        Interlocked.Exchange(ref this.refreshQueued, 0);
        // A pass scheduled before Dispose may still run afterwards, so it checks the flag.
        if (!this.disposed)
        {
            RebuildRows();
        }
    }

    /// <summary>
    /// Packs visible fixtures into rows, address-ordered, within the viewport width.
    /// Panel width derives from the fader count via <see cref="FixturePanelMetrics.PanelWidth"/>.
    /// </summary>
    private void RebuildRows()
    {
        List<List<FixturePresenter>> newRows = LayoutPacker.Pack(
            this.presenterCache.Presenters.Values
                .Where(IsVisible)
                .OrderBy(presenter => presenter.DmxAddress?.Start ?? int.MaxValue)
                .ToList(),
            presenter => FixturePanelMetrics.PanelWidth(presenter.DisplayFaders.Count),
            this.viewportWidth,
            FixturePanelMetrics.FixtureGap);

        SyncRows(newRows);
    }

    /// <summary>
    /// When the toggle is on, a LED-mapped fixture is hidden if it is a pure LED strip
    /// or carries a virtual dimmer; every other fixture stays visible.
    /// </summary>
    private bool IsVisible(FixturePresenter presenter)
    {
        if (!this.hideLedMappedChannels)
        {
            return true;
        }

        if (!presenter.IsLedMapped)
        {
            return true;
        }

        return !presenter.IsPureLedStrip && !presenter.Record.HasVirtualDimmer;
    }

    /// <summary>
    /// Writes the packed rows into the bound collection, reusing the existing row VM
    /// whenever it holds the same fixtures in the same order; a different fixture at the
    /// same position is never treated as unchanged. Surplus rows are removed from the end.
    /// </summary>
    private void SyncRows(List<List<FixturePresenter>> packed)
    {
        for (int index = 0; index < packed.Count; index++)
        {
            // Reuse is by reference on each presenter, so an unchanged row keeps its view model
            // and its bound UI state.
            if (index < this.rows.Count && SameFixtures(this.rows[index], packed[index]))
            {
                continue;
            }

            FixtureRowViewModel row = new(packed[index]);
            if (index < this.rows.Count)
            {
                // Replacing in place rather than remove-and-insert keeps the indexes of later rows
                // stable for bindings.
                this.rows[index] = row;
            }
            else
            {
                this.rows.Add(row);
            }
        }

        // Trailing rows beyond the new count are removed from the end, one at a time.
        while (this.rows.Count > packed.Count)
        {
            this.rows.RemoveAt(this.rows.Count - 1);
        }
    }

    private static bool SameFixtures(IFixtureRowViewModel row, IReadOnlyList<FixturePresenter> packed)
    {
        if (row.Fixtures.Count != packed.Count)
        {
            return false;
        }

        for (int panel = 0; panel < packed.Count; panel++)
        {
            if (!ReferenceEquals(row.Fixtures[panel], packed[panel]))
            {
                return false;
            }
        }

        return true;
    }

    #endregion

    public void Dispose()
    {
        if (this.disposed)
        {
            return;
        }

        // Set first so resize, toggle and queued refresh calls after this point all do nothing.
        this.disposed = true;
        this.presenterCache.Changed -= this.OnCacheChanged;
        this.rows.Clear();
    }
}
