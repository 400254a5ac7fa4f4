/*
 * Rebuilds a fixture presenter's DMX mappings on the UI thread, loads the manufacturer node list,
 * and handles the fixture delete requests. Each delete handler first works out which presenters to
 * delete, falling back to other sources when the selection is empty. Some handlers ask for
 * confirmation first, but only when the structure is editable. Each then calls
 * DeleteFixturesAsync, and some record an analytics event with the deleted count. The handlers are
 * async void, so each one catches and logs its own exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Services;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.ViewModels;

public partial class FixturesViewModel : 
    RalbenorBaseViewModel,
    IFixturesViewModel,
    IDisposable,
    IFixturePatcher
{
    /// <summary>
    /// Does nothing for a null presenter or one already marked initialized. When called off the UI
    /// thread, it re-runs itself through the dispatcher and returns once that call finishes.
    /// </summary>
    private async Task OpenFixturePresenter(FixturePresenter presenter, CancellationToken cancellationToken = default)
    {
        if (presenter != null && !presenter.IsUiInitialized)
        {
            if (!Dispatcher.UIThread.CheckAccess())
            {
                await Dispatcher.UIThread.InvokeAsync(async () => await OpenFixturePresenter(presenter, cancellationToken));
                return;
            }

            // A presenter without its per-fixture subscriptions gets them first.
            if (!fixtureSubscriptions.ContainsKey(presenter))
            {
                SubscribeFixtureChangesForUndo(presenter);
            }

            // The DMX mappings are built in the constructor (InitializeUniverseViews), so there is
            // no initialization left to wait for; yielding keeps this on the UI thread.
            await Task.Yield();
            // Checked again after the yield, because another call may have initialized this
            // presenter while this one was suspended.
            if (!presenter.IsUiInitialized)
            {
                try
                {
                    // Mappings are cleared first and then rebuilt by passing each displayed fader
                    // to ToggleDmxMapping with this presenter. A null fader list rebuilds nothing.
                    presenter.Mappings.Clear();

                    var faders = presenter.DisplayFaders ?? [];
                    var disabledFaders = 0;

                    foreach (var fader in faders)
                    {
                        var faderHasMappingLimit = MidiUtils.ConvertHumanReadableIndexToOffset(fader.DmxAddress) <
                                                   Mappings.Count;

                        ToggleDmxMapping(fader, presenter);

                        if (faderHasMappingLimit) disabledFaders++;
                    }

                    // Set only after the whole loop succeeds. If a step throws, the flag stays
                    // false and a later call starts the rebuild again from a cleared list.
                    presenter.IsUiInitialized = true;
                    // Refreshes the universe-level mapping view from the selected universe, or
                    // empties it when none is selected.
                    UniverseMappings.ReplaceAll(SelectedUniverse?.Mappings ?? []);
                }
                catch (Exception ex)
                {
                    UiLogger.LogException(ex);
                }
            }
        }
    }

    public async Task<List<Node>> InitializeManufacturesAsync()
    {
        // Fetches from the browser cache only when the list is missing or empty, so later calls
        // reuse the loaded nodes.
        if (Manufactures == null || Manufactures.Count == 0)
        {
            Manufactures = await FixtureService.BrowserCache.GetManufacturerNodesAsync().ConfigureAwait(false);
        }

        // Runs on every call, including cached ones, and applies the license gate to every node
        // except the custom-fixtures node.
        Manufactures.Where(node => !CustomFixtureProvider.IsCustomFixturesNode(node)).ActivateNodes(Services.LicenseGate);

        // The cast yields null if Manufactures holds a collection type other than List<Node>.
        return Manufactures as List<Node>;
    }

    private async void OnDeleteFixturesRequested(Guid fixtureIdentifier)
    {
        try
        {
            IEnumerable<FixturePresenter> presenters = SelectedFixtures;

            // Only when nothing is selected does the handler look up the cached presenter whose
            // FixtureId matches the requested id.
            if (!presenters.Any())
            {
                var presenter = _fixturePresenterCache?.Presenters.Values.FirstOrDefault(p => p.FixtureId == fixtureIdentifier);
                if (presenter != null)
                    presenters = new[] { presenter };
            }

            if (!presenters.Any())
                return;

            // Counted before the delete, so the analytics event reports how many presenters were
            // passed in.
            var count = presenters.Count();
            // ConfigureAwait(false) means the event tracking below may run off the UI thread.
            await DeleteFixturesAsync(presenters).ConfigureAwait(false);

            TrackFaderGroupEvent(RalvoVo.Contracts.Analytics.AnalyticsEvents.FixtureDeleted,
                "patch", new Dictionary<string, object>
                {
                    ["count"] = count
                });
        }
        catch (Exception ex)
        {
            UiLogger.LogException(ex);
        }
    }

    private async void OnDeleteSelectedFixturesUniverseRequested()
    {
        try
        {
            var universe = SelectedUniverse;
            if (universe == null)
                return;

            // Copied into a list before the dialog, so the fixtures deleted and counted are the
            // ones present when the request was made.
            var universeFixtures = UniverseFixtures.ToList();
            if (universeFixtures.Count == 0)
                return;

            var title = FindLocalizedStringOrReturnTheKey("DeleteConfirmation");
            var message = string.Format(
                FindLocalizedStringOrReturnTheKey("DeleteFixturesInUniverseConfirmation"),
                universe.UniverseNumber);

            // When the structure is not editable, no dialog is shown and the delete goes ahead as if
            // confirmed. The delete resumes on the UI thread, where the store's dispatch runs.
            var confirmed = !Services.ModeService.IsStructureEditable ||
                            await Services.DialogManager.ShowConfirmationAsync(
                                title,
                                message,
                                TimingProvider,
                                CancellationToken.None,
                                null,
                                true,
                                "Delete").ConfigureAwait(true);

            if (confirmed)
            {
                var count = universeFixtures.Count;
                // Read before the delete so the event carries the universe number even after its
                // fixtures are gone.
                var universeNum = universe.UniverseNumber;
                await DeleteFixturesAsync(universeFixtures);

                TrackFaderGroupEvent(RalvoVo.Contracts.Analytics.AnalyticsEvents.FixturesInUniverseDeleted,
                    "patch", new Dictionary<string, object>
                    {
                        ["count"] = count,
                        ["universe_number"] = universeNum
                    });
            }
        }
        catch (Exception ex)
        {
            UiLogger.LogException(ex);
        }
    }

    private async void OnDeleteAllFixturesRequested()
    {
        try
        {
            // Returns without showing a dialog when the cache is absent or holds no presenters.
            var hasPresenters = _fixturePresenterCache?.Presenters.Values.Any() ?? false;
            if (!hasPresenters)
                return;

            var title = FindLocalizedStringOrReturnTheKey("DeleteConfirmation");
            var message = FindLocalizedStringOrReturnTheKey("DeleteAllFixturesConfirmation");

            var confirmed = !Services.ModeService.IsStructureEditable ||
                            await Services.DialogManager.ShowConfirmationAsync(
                                title,
                                message,
                                TimingProvider,
                                CancellationToken.None,
                                null,
                                true,
                                "Delete").ConfigureAwait(true);

            if (confirmed)
            {
                // Presenters are read from the cache again after confirmation, not taken from the
                // earlier emptiness check.
                var presenters = _fixturePresenterCache?.Presenters.Values.ToList();
                await DeleteFixturesAsync(presenters);
            }
        }
        catch (Exception ex)
        {
            UiLogger.LogException(ex);
        }
    }

    private async void OnDeleteFixtureRequested(FixturePresenter currentPresenter)
    {
        try
        {
            // Presenters come from the first non-empty source in this order: SelectedFixtures,
            // GetSelectedFixtures(), then the presenter the request came from.
            IEnumerable<FixturePresenter> presenters = SelectedFixtures;

            if (!presenters.Any())
                presenters = GetSelectedFixtures();

            if (!presenters.Any() && currentPresenter != null)
                presenters = new[] { currentPresenter };

            if (!presenters.Any())
                return;

            await DeleteFixturesAsync(presenters).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            UiLogger.LogException(ex);
        }
    }
}
