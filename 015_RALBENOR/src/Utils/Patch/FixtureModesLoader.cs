/*
 * Sets Active on each node, either per node from the license gate's check of its name, or all
 * alike from a manufacturer node's flag, which counts as true when that node is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.Patch;
using RALBENOR.Merge.Security;
using RALBENOR.Services;
using RALBENOR.Utils.Interfaces;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;
using ReactiveUI;

namespace RALBENOR.Utils.Patch;

/// <summary>Loads DMX modes for the currently selected fixture (light) node.</summary>
public sealed class FixtureModesLoader : INodesLoader
{
	private readonly IFixturesViewModel fixturesViewModel;

	private readonly IFixtureService fixtureService;

	private readonly ICustomFixtureProvider customFixtureProvider;

	/// <summary>
	/// Static, so it is shared by every instance; a later database load cancels the token handed to
	/// an earlier caching pass.
	/// </summary>
	private static CancellationTokenSource _fixtureModesCancellationTokenSource = new CancellationTokenSource();

	private IFixturesViewModel _fixturesViewModel => fixturesViewModel;

	private IFixtureService _fixtureService => fixtureService;

	private ICustomFixtureProvider _customFixtureProvider => customFixtureProvider;

	/// <summary>Initializes a new instance of the <see cref="FixtureModesLoader"/> class.</summary>
	/// <param name="fixturesViewModel">Fixtures browser view-model.</param>
	public FixtureModesLoader(IFixturesViewModel fixturesViewModel)
	{
		this.fixturesViewModel = fixturesViewModel ?? throw new ArgumentNullException("fixturesViewModel");
		fixtureService = _fixturesViewModel.FixtureService ?? throw new NullReferenceException("FixtureService");
		customFixtureProvider = _fixturesViewModel.CustomFixtureProvider;
		Guard.IsNotNull(_customFixtureProvider, "CustomFixtureProvider");
	}

	/// <inheritdoc />
	public async Task<IEnumerable<Node>> GetNodesAsync(CancellationToken cancellationToken)
	{
		Node lightNode = _fixturesViewModel.NodeBrowserProvider.SelectedLightNode;
		IEnumerable<Node> nodeModes = Enumerable.Empty<Node>();
		// The pattern match on Value picks the custom shape; a custom node whose Value is neither
		// type falls through to the database branch below.
		if (_customFixtureProvider.IsCustomFixturesNode(lightNode) && lightNode.Value is CustomFixture customFixture)
		{
			Node nodeMode = _fixturesViewModel.CreateDmxModeNode(customFixture);
			FixturePresenter fixtureMode = _customFixtureProvider.ConvertToFixture(customFixture, _fixturesViewModel.Localization);
			_fixturesViewModel.UpdateFixturesCache(nodeMode, fixtureMode);
			nodeModes = new Node[1] { nodeMode };
		}
		else if (_customFixtureProvider.IsCustomFixturesNode(lightNode) && lightNode.Value is List<CustomFixtureV2> customFixturesV2)
		{
			List<Node> source = new List<Node>();
			List<(Node, FixturePresenter)> fixturesCache = new List<(Node, FixturePresenter)>();
			foreach (CustomFixtureV2 customFixtureV2 in customFixturesV2)
			{
				Node nodeMode = _fixturesViewModel.CreateDmxModeV2Node(customFixtureV2);
				// The foreach variable is fresh per iteration, so each lambda edits or deletes the
				// fixture its own node was built from.
				nodeMode.EditCommand = ReactiveCommand.CreateFromTask((CancellationToken _) => _fixturesViewModel.EditCustomFixtureV2Async(customFixtureV2, _), null, null);
				nodeMode.DeleteCommand = ReactiveCommand.CreateFromTask((CancellationToken _) => _fixturesViewModel.DeleteCustomFixtureV2Async(customFixtureV2, _), null, null);
				FixturePresenter fixtureMode = _customFixtureProvider.ConvertV2ToFixture(customFixtureV2, _fixturesViewModel.Localization);
				fixturesCache.Add((nodeMode, fixtureMode));
				source.Add(nodeMode);
			}
			// The whole batch is cached in one call after the loop, not node by node.
			_fixturesViewModel.UpdateFixturesCache(fixturesCache);
			nodeModes = source;
		}
		else if (lightNode != null)
		{
			// Cancelling before replacing the source signals any earlier caching pass still
			// holding the old token to stop.
			_fixtureModesCancellationTokenSource.Cancel();
			_fixtureModesCancellationTokenSource = new CancellationTokenSource();
			nodeModes = await _fixtureService.BrowserCache.GetModeNodesAsync(lightNode.Id).ConfigureAwait(continueOnCapturedContext: true);
			await _fixturesViewModel.UpdateFixturesCacheAsync(nodeModes, _fixtureModesCancellationTokenSource.Token).ConfigureAwait(continueOnCapturedContext: true);
		}
		// Mode nodes inherit the selected manufacturer's Active flag; with no manufacturer
		// selected, all are active.
		nodeModes.ActivateNodes(_fixturesViewModel.NodeBrowserProvider.SelectedManufactureNode);
		foreach (Node node in nodeModes)
		{
			// Reads the static cache filled above; a node with no cached presenter is skipped, so
			// it gets no favourite state, no information handler and no selection.
			FixturePresenter fixture = FixturesViewModel.GetFixtureFromCache(node.Id);
			if (fixture == null)
			{
				continue;
			}
			// Matching needs the same database id and the exact, case-sensitive mode name, since
			// the id alone is shared by every mode of a fixture.
			node.IsFavourite = _fixturesViewModel.Favourites.Any((FixturePresenter f) => f.DatabaseId == fixture.DatabaseId && string.Equals(f.Mode, fixture.Mode, StringComparison.Ordinal));
			node.CanBeFavourite = true;
			// Subscribed with +=, so a node instance passed through here again gains another
			// subscription.
			node.GetInformation += _fixturesViewModel.OnGetInformation;
			Node selectedModeNode = _fixturesViewModel.NodeBrowserProvider.SelectedModeNode;
			if (selectedModeNode != null && node.Id.Equals(selectedModeNode.Id))
			{
				node.IsSelected = true;
			}
		}
		// Copying into a List fixes the sorted order once and returns the same node objects that
		// were flagged above.
		List<Node> list = new List<Node>();
		list.AddRange(nodeModes.OrderBy((Node n) => n.Name));
		nodeModes = list;
		return nodeModes;
	}
}
