/*
 * Produces the fixture nodes under the manufacturer selected in the browser. For the
 * custom-fixtures node these are all custom fixtures from the view-model, for any other
 * manufacturer they come from the service's browser cache keyed by its id, and with no
 * manufacturer selected the result is empty. The node matching the current fixture selection is
 * flagged selected, the list is sorted by name, and every node takes the manufacturer's Active
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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

namespace RALBENOR.Utils.Patch;

/// <summary>Loads fixtures (light nodes) for the currently selected manufacturer.</summary>
public sealed class FixturesLoader : INodesLoader
{
	private readonly IFixturesViewModel fixturesViewModel;

	private readonly IFixtureService fixtureService;

	private readonly ICustomFixtureProvider customFixtureProvider;

	private IFixturesViewModel _fixturesViewModel => fixturesViewModel;

	private IFixtureService _fixtureService => fixtureService;

	private ICustomFixtureProvider _customFixtureProvider => customFixtureProvider;

	/// <summary>Initializes a new instance of the <see cref="FixturesLoader"/> class.</summary>
	/// <param name="fixturesViewModel">Fixtures browser view-model.</param>
	public FixturesLoader(IFixturesViewModel fixturesViewModel)
	{
		Guard.IsNotNull(fixturesViewModel, "fixturesViewModel");
		this.fixturesViewModel = fixturesViewModel;
		fixtureService = _fixturesViewModel.FixtureService;
		Guard.IsNotNull(_fixtureService, "FixtureService");
		customFixtureProvider = fixturesViewModel.CustomFixtureProvider;
		Guard.IsNotNull(_customFixtureProvider, "CustomFixtureProvider");
	}

	/// <inheritdoc />
	public async Task<IEnumerable<Node>> GetNodesAsync(CancellationToken cancellationToken)
	{
		Node manufacturerNode = _fixturesViewModel.NodeBrowserProvider.SelectedManufactureNode;
		IEnumerable<Node> fixtureNodes = Enumerable.Empty<Node>();
		if (manufacturerNode != null)
		{
			if (_customFixtureProvider.IsCustomFixturesNode(manufacturerNode))
			{
				// ConfigureAwait(false) lets the rest of the method, including the IsSelected and
				// Active writes, continue off the captured context.
				fixtureNodes = await _fixturesViewModel.GetAllCustomFixturesAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			}
			else if (manufacturerNode != null)
			{
				fixtureNodes = await _fixtureService.BrowserCache.GetFixtureNodesAsync(manufacturerNode.Id).ConfigureAwait(continueOnCapturedContext: false);
			}
			else
			{
				fixtureNodes = Enumerable.Empty<Node>();
			}
		}
		else
		{
			fixtureNodes = Enumerable.Empty<Node>();
		}
		Node selectedLightNode = _fixturesViewModel.NodeBrowserProvider.SelectedLightNode;
		if (selectedLightNode != null)
		{
			// Only the first match is marked; custom nodes are compared through the provider, and
			// all others by Id.
			Node selected = fixtureNodes.FirstOrDefault((Node f) => FixturesTheSame(selectedLightNode, f));
			if (selected != null)
			{
				selected.IsSelected = true;
			}
		}
		List<Node> list = new List<Node>();
		list.AddRange(fixtureNodes.OrderBy((Node n) => n.Name));
		fixtureNodes = list;
		// Activation runs on the materialised list, so the flags land on the very objects that are
		// returned.
		fixtureNodes.ActivateNodes(manufacturerNode);
		return fixtureNodes;
	}

	/// <summary>
	/// The provider's comparison is used only when both nodes are custom; if either is not,
	/// equality falls back to Id.
	/// </summary>
	private bool FixturesTheSame(Node a, Node b)
	{
		if (!_customFixtureProvider.IsCustomFixturesNode(a) || !_customFixtureProvider.IsCustomFixturesNode(b))
		{
			return a.Id.Equals(b.Id);
		}
		return _customFixtureProvider.FixturesTheSame(a, b);
	}
}
