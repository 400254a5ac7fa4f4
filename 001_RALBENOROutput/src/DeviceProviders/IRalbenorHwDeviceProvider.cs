/*
 * Declares the steps a hardware-host provider uses to diff device reports against earlier
 * snapshots. These are converting ArtNet descriptions to configs, working out added and removed
 * configs, refreshing last-seen times and judging staleness.
 */
using RALBENOR.Data;
using RALBENOR.Output.Models;
using RALBENOR.Output.OutputDevices.Usb.Ralbenor;
using DORMEREL.Devices.Ralbenor;
using System;
using System.Collections.Generic;

namespace RALBENOR.Output.DeviceProviders
{
    /// <summary>
    /// Every method is public so RalbenorHwDeviceProvider can route its internal steps through a
    /// replaceable instance.
    /// </summary>
    public interface IRalbenorHwDeviceProvider : IDisposable
    {
        /// <summary>
        /// Snapshots from earlier reports, each entry paired with its last-seen time; ArtNet nodes
        /// and Dormerel devices are kept in separate lists.
        /// </summary>
        IEnumerable<DiscoveredConfig> PreviousArtNetConfigs { get; set; }
        IEnumerable<DiscoveredConfig> PreviousDormerelDeviceConfigs { get; set; }

        string GetAddress();

        OutputConfig? GetOutputConfig(RalbenorArtNetDeviceDescription ralbenorArtNetDeviceDescription);

        IEnumerable<OutputConfig> GetRemovedConfigs(IEnumerable<DiscoveredConfig> previousConfigs, IEnumerable<OutputConfig> configs);

        IEnumerable<OutputConfig> GetAddedConfigs(IEnumerable<DiscoveredConfig> previousConfigs, IEnumerable<OutputConfig> configs);
        IEnumerable<OutputConfig> GetAddedConfigs(IEnumerable<OutputConfig> configs);

        void AddDevices(IEnumerable<IRalbenorDormerelDeviceDescription> descriptions);
        /// <summary>
        /// Yields the next snapshot built from the previous one and the configs just reported.
        /// </summary>
        IEnumerable<DiscoveredConfig> Update(IEnumerable<DiscoveredConfig> discoveredConfigs, IEnumerable<OutputConfig> configs);

        bool IsOutDated(DiscoveredConfig discoveredConfig);
    }
}
