using System;
using System.Collections.Generic;
using System.Linq;
using RALBENOR.Data;

namespace RALBENOR.Output.OutputDevices.ArtNet;

/// <summary>
/// Validates an ArtNet OutputConfig's configuration.
/// </summary>
public sealed class ArtNetConfigsValidator : IOutputConfigsValidator {
	private readonly IOutputDeviceClassificator _outputDeviceClassificator;
	private readonly IOutputDeviceChecker _outputDeviceChecker;
	private readonly OutputConfigEqualityComparers.PortSubnetUniverseComparer _comparer;

	private IOutputDeviceClassificator OutputDeviceClassificator => _outputDeviceClassificator;
	private IOutputDeviceChecker OutputDeviceChecker => _outputDeviceChecker;
	private OutputConfigEqualityComparers.PortSubnetUniverseComparer Comparer => _comparer;

	/// <summary>
	/// Constructor for ArtNetConfigsValidator.
	/// </summary>
	/// <param name="outputDeviceClassificator">Used to handle subnets.</param>
	/// <param name="outputDeviceChecker">Used to handle deployed ports.</param>
	/// <exception cref="ArgumentNullException">If any parameter is null.</exception>
	/// <seealso cref="IOutputConfigsValidator"/>
	public ArtNetConfigsValidator(IOutputDeviceClassificator outputDeviceClassificator, IOutputDeviceChecker outputDeviceChecker) {
		_outputDeviceClassificator = outputDeviceClassificator ?? throw new ArgumentNullException(nameof(outputDeviceClassificator));
		_outputDeviceChecker = outputDeviceChecker ?? throw new ArgumentNullException(nameof(outputDeviceChecker));
		_comparer = new(OutputDeviceChecker);
	}

	/// <summary>
	/// Validates an ArtNet OutputConfig's configuration per changes.
	/// </summary>
	/// <param name="configs">The configuration to be validated.</param>
	/// <returns>Whether the config is valid or not.</returns>
	public bool Validate(IEnumerable<OutputConfig> configs) {
		// The configs are grouped into subnets by the classificator. Only configs that appear in
		// the same subnet are compared with each other.
		List<ArtNetSubnet> subnets = OutputDeviceClassificator.GetArtNetSubnets(configs, OutputDeviceChecker).ToList();
		foreach (ArtNetSubnet subnet in subnets) {
			// Disabled outputs are ignored, so a clash between disabled configs, or between a
			// disabled and an enabled one, never fails validation.
			var duplicateConfigsInSameSubnet = subnet.OutputConfigs
				.Where(c => c.IsEnabled)
				.GroupBy(c => c, Comparer)
				.Where(g => g.Skip(1).Any());

			// The first subnet with a clash fails validation. No configs, or no subnets, give
			// true.
			if (duplicateConfigsInSameSubnet.Any()) {
				return false;
			}
		}
		return true;
	}
}
