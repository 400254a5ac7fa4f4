/*
 * Supplies the manufacturer nodes for the fixture browser; they are fetched from the service's
 * browser cache only while the view-model's Manufactures list is null or empty, and reused after
 * that. Every call re-evaluates Active per manufacturer through the license gate, puts active ones
 * first, and re-marks the previously selected manufacturer. SetSecurityContext has to run before a
 * fetch for the poison check on that fetch to apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Merge.Security;
using RALBENOR.Services;
using RALBENOR.Utils.Interfaces;
using RALBENOR.ViewModels;

namespace RALBENOR.Utils.Patch;

/// <summary>Loads the manufacturer (brand) list for fixtures from the database cache.</summary>
public sealed class ManufacturesLoader : INodesLoader
{
	private readonly IFixturesViewModel fixturesViewModel;

	private readonly IFixtureService fixtureService;

	private readonly ITimingProvider timingProvider;

	private readonly ILicenseGate licenseGate;

	private IPoisonStore? _poisonStore;

	private int _expectedFromSeed;

	private IFixturesViewModel _fixturesViewModel => fixturesViewModel;

	private IFixtureService _fixtureService => fixtureService;

	private ITimingProvider _timingProvider => timingProvider;

	/// <summary>Initializes a new instance of the <see cref="T:RALBENOR.Utils.Patch.ManufacturesLoader" /> class.</summary>
	/// <param name="fixturesViewModel">Fixtures browser view-model.</param>
	/// <param name="timingProvider">Timing provider.</param>
	/// <param name="licenseGate">License gate.</param>
	public ManufacturesLoader(IFixturesViewModel fixturesViewModel, ITimingProvider timingProvider, ILicenseGate licenseGate)
	{
		Guard.IsNotNull(fixturesViewModel, "fixturesViewModel");
		this.fixturesViewModel = fixturesViewModel;
		fixtureService = _fixturesViewModel.FixtureService ?? throw new NullReferenceException("FixtureService");
		this.timingProvider = timingProvider ?? throw new NullReferenceException("TimingProvider");
		this.licenseGate = licenseGate;
	}

	/// <summary>
	/// Both values are read only during a fetch; without this call _poisonStore stays null and the
	/// check is skipped.
	/// </summary>
	public void SetSecurityContext(IPoisonStore poisonStore, int expectedFromSeed)
	{
		_poisonStore = poisonStore;
		_expectedFromSeed = expectedFromSeed;
	}

	/// <inheritdoc />
	public async Task<IEnumerable<Node>> GetNodesAsync(CancellationToken cancellationToken)
	{
		List<Node> list = _fixturesViewModel.Manufactures;
		// A null or empty list triggers a fetch, while a non-empty one is reused as is.
		if (list == null || !Enumerable.Any(list))
		{
			List<Node> manufacturers = await _fixtureService.BrowserCache.GetManufacturerNodesAsync().ConfigureAwait(continueOnCapturedContext: false);
			int allowed = licenseGate.AllowedManufacturers.Count;
			// Fires when the gate allows no manufacturers although the seed expected some: allowed
			// 0 with expected 3 poisons, whereas allowed 2 does not.
			if (_poisonStore != null && allowed == 0 && _expectedFromSeed > 0)
			{
				_poisonStore!.Poison(PoisonSource.PatchForUnlicensedManufacturer);
			}
			_fixturesViewModel.Manufactures = manufacturers;
			list = manufacturers;
		}
		List<Node> nodesM = list;
		nodesM.ActivateNodes(licenseGate);
		// Inactive nodes key to 1 and active ones to 0, so active manufacturers come first, each
		// group ordered by name ignoring case.
		nodesM = nodesM.OrderBy((Node n) => !n.Active ? 1 : 0).ThenBy((Node n) => n.Name, StringComparer.OrdinalIgnoreCase).ToList();
		Node selectedManufacture = _fixturesViewModel.NodeBrowserProvider.SelectedManufactureNode;
		if (selectedManufacture != null)
		{
			Node node = nodesM.FirstOrDefault((Node m) => m.Id.Equals(selectedManufacture.Id));
			if (node != null)
			{
				node.IsSelected = true;
				// Swaps the provider's selection to the instance in the returned list, which now
				// carries IsSelected.
				_fixturesViewModel.NodeBrowserProvider.SelectedManufactureNode = node;
			}
		}
		return nodesM;
	}
}
