/*
 * Rebuilds a per-node cache of fixture presenters from the database, and shows a one-line info
 * text when a single fader is selected. UpdateFixturesCacheAsync runs only in Modes display. It
 * first resolves the manufacturer that owns the selected light node, then fills
 * browserFixturesCache, and cachedLightNodeId records which light node the cache was built for.
 */
using CommunityToolkit.Diagnostics;
using RALBENOR.Data.Fixtures;
using RALBENOR.Fixtures.DBNew.Tables;
using RALBENOR.ViewModels.Show;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.ViewModels;

public partial class FixturesViewModel : RalbenorBaseViewModel, IFixturesViewModel, RALBENOR.Data.Logger.IRalbenorLogger
{
    private async Task UpdateFixturesCacheAsync(IEnumerable<Node> nodes)
    {
        Guard.IsNotNull(nodes, "nodes");

        // Skips the rebuild when the cache already belongs to the selected light node; cachedLightNodeId is only
        // written after a successful rebuild.
        if (cachedLightNodeId == NodeBrowserProvider.SelectedLightNode?.Id)
        {
            return;
        }

        try
        {
            // Outside Modes display nothing is rebuilt and cachedLightNodeId stays unchanged, so a
            // later call made in Modes still rebuilds.
            if (NodeBrowserProvider.CurrentDisplayMode != FixturesControlDisplayMode.Modes)
            {
                return;
            }

            // The cache is cleared before the query, so if a later step throws it is left partly
            // filled and the catch below only logs the error.
            browserFixturesCache.Clear();
            List<int> modeIds = nodes.Select(y => y.Id).ToList();
            List<Tuple<Fixture, DmxMode, int>> fixtures = FixtureService.GetFixtureAndDmxModeFromDbByModeId(modeIds);

            // When no manufacturer is selected, each manufacturer's fixture nodes are scanned
            // until one matches the selected light node. This runs before the presenters below are
            // named, and if nothing matches, SelectedManufactureNode stays null.
            if (NodeBrowserProvider.SelectedManufactureNode is null)
            {
                List<Node> manufacturerNodes = await InitializeManufacturesAsync().ConfigureAwait(true);

                foreach (Node manufacturerNode in manufacturerNodes)
                {
                    List<Node> fixtureNodes = await FixtureService.BrowserCache.GetFixtureNodesAsync(manufacturerNode.Id).ConfigureAwait(true);

                    foreach (Node fixtureNode in fixtureNodes)
                    {
                        if (fixtureNode.Id.Equals(NodeBrowserProvider.SelectedLightNode?.Id))
                        {
                            NodeBrowserProvider.SelectedManufactureNode = manufacturerNode;

                            break;
                        }
                    }

                    if (NodeBrowserProvider.SelectedManufactureNode is not null)
                    {
                        break;
                    }
                }
            }

            foreach (Tuple<Fixture, DmxMode, int> fixture in fixtures)
            {
                string presenterName = GetSelectedManufacturerName(fixture);
                FixturePresenter presenter = CrateGdtfFixtureFromDb(fixture, presenterName);
                // Entries are keyed by the tuple's third item, not by the fixture or the mode.
                browserFixturesCache.Add(fixture.Item3, presenter);
            }

            Node? selectedLightNode = NodeBrowserProvider.SelectedLightNode;

            if (selectedLightNode is not null)
            {
                cachedLightNodeId = selectedLightNode.Id;
            }
        }
        catch (Exception ex)
        {
            Log.Debug($"[ERROR] Unable to update fixtures cache: {ex}");
        }
    }

    /// <summary>
    /// An async void method's exceptions can only be handled inside it, so everything is caught and
    /// logged here rather than left to escape.
    /// </summary>
    private async void OnFaderValueChanged(IFaderViewModel fader)
    {
        try
        {
            // Only updates the info line when GetSelectedFadersCount() returns exactly 1 and this fader is selected.
            if (GetSelectedFadersCount() != 1 || !fader.IsSelected)
            {
                return;
            }

            string displayText = fader.FormatDisplayText(fader.UserValue);
            string faderInfo = $"DMX {fader.DmxAddress} : {fader.UserValue:F0} | {fader.MappingName} : {displayText}";

            await TimingProvider.ExecuteInUIThreadAsync(() => ShowFaderInfo(faderInfo), CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            UiLogger.LogException(ex);
        }
    }
}
