/*
 * Turns the device reports of one hardware host into add and remove calls on the owning output
 * device provider. Two event streams arrive from the hardware: Dormerel device lists and ArtNet
 * node descriptions. Each report is converted to OutputConfig entries and diffed against its own
 * snapshot of DiscoveredConfig entries. The snapshot is then rebuilt with fresh last-seen times,
 * and stale entries are dropped. Every step is called through _selfAssistant, which is this
 * instance unless another is injected, so steps can be replaced one by one. The constructor
 * subscribes to both events and processes the current Dormerel list at once; Dispose unsubscribes.
 */
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using RALBENOR.Output.Models;
using RALBENOR.Output.OutputDevices.Usb.Ralbenor;
using DORMEREL.Devices.Ralbenor;
using System;
using System.Collections.Generic;
using System.Linq;
using DeviceApi;

namespace RALBENOR.Output.DeviceProviders
{
    /// <summary>
    /// Tracks devices found through one hardware host. A unit seen over both USB and ArtNet at the
    /// same Address is kept as the Dormerel (USB) entry, and any entry not seen for longer than the
    /// disappear timeout is dropped.
    /// </summary>
    public sealed class RalbenorHwDeviceProvider : IRalbenorHwDeviceProvider, IDisposable
    {
        private readonly ITimingProvider _timingProvider;
        /// <summary>
        /// An entry counts as outdated only when more than 10 seconds have passed; exactly 10
        /// seconds is still current because IsOutDated compares with &gt;.
        /// </summary>
        private readonly TimeSpan _deviceDisappearTimeout = TimeSpan.FromSeconds(10);
        private readonly IRalbenorHwDevice _ralbenorHwDevice;
        /// <summary>
        /// Target of every replaceable step; it is this object when no assistant is given.
        /// </summary>
        private readonly IRalbenorHwDeviceProvider _selfAssistant;
        private readonly IOutputDeviceProvider _outputDeviceProvider;
        private bool _disposedValue;
        private const OutputMethod ArtNetConfigMethod = OutputMethod.ArtNet;

        /// <summary>
        /// ArtNet snapshot, replaced after each ArtNet event.
        /// </summary>
        public IEnumerable<DiscoveredConfig> PreviousArtNetConfigs { get; set; } = Array.Empty<DiscoveredConfig>();

        /// <summary>
        /// Dormerel snapshot, replaced after each Dormerel report. The ArtNet filters also read it,
        /// so a Dormerel entry at an Address blocks or removes the ArtNet entry there.
        /// </summary>
        public IEnumerable<DiscoveredConfig> PreviousDormerelDeviceConfigs { get; set; } =
            Array.Empty<DiscoveredConfig>();

        public RalbenorHwDeviceProvider(OutputConfig config,
            IOutputDeviceProvider outputDeviceProvider,
            IRalbenorHwDevice ralbenorHwDevice,
            ITimingProvider timingProvider,
            IRalbenorHwDeviceProvider? selfAssistant = default)
        {
            Guard.IsNotNull(config);
            Guard.IsNotNull(outputDeviceProvider);
            Guard.IsNotNull(ralbenorHwDevice);
            Guard.IsNotNull(timingProvider);

            SourceConfig = config;
            _outputDeviceProvider = outputDeviceProvider;
            _ralbenorHwDevice = ralbenorHwDevice;
            _timingProvider = timingProvider;
            _selfAssistant = selfAssistant ?? this;

            // Handlers are attached before the current Dormerel list is processed below; Dispose
            // detaches them.
            _ralbenorHwDevice.RalbenorArtNetDeviceDescriptionsChanged += OnRalbenorArtNetDeviceDescriptionsChanged;
            _ralbenorHwDevice.DormerelDevicesChanged += OnDormerelDevicesChanged;

            var deviceDescriptions = _ralbenorHwDevice.DormerelDevices;

            // Devices the hardware already lists reach the owning provider now, without waiting
            // for a change event.
            _selfAssistant.AddDevices(deviceDescriptions);
        }

        private void OnDormerelDevicesChanged(object? sender, IEnumerable<IRalbenorDormerelDeviceDescription> e)
        {
            _selfAssistant.AddDevices(e);
        }

        public IEnumerable<DiscoveredConfig> Update(IEnumerable<DiscoveredConfig> discoveredConfigs,
            IEnumerable<OutputConfig> configs)
        {
            // Starts from every previous entry, so entries missing from this report keep their old
            // last-seen time until they time out.
            var result = new List<DiscoveredConfig>();

            result.AddRange(discoveredConfigs);

            foreach (var config in configs)
            {
                // Matching is by Address and searches only discoveredConfigs. A match is updated
                // in place, which also changes the object in the old snapshot, and its stored
                // Config is not replaced by the newly reported one.
                var existingDevice = discoveredConfigs.FirstOrDefault(x => x.Config.Address == config.Address)!;
                var now = _timingProvider.GetNowUtc();

                if (existingDevice != null)
                {
                    existingDevice.LastSeenUtc = now;
                }
                else
                {
                    // A config with no earlier entry gets one stamped now. Because lookups never
                    // search result, two configs with the same Address in one report each add an
                    // entry.
                    existingDevice = new DiscoveredConfig(config, now);
                    result.Add(existingDevice);
                }
            }

            // Remove old ones.
            foreach (var device in result.Where(_selfAssistant.IsOutDated).ToArray())
            {
                // The outdated entries are collected with ToArray first, so removing from result
                // does not disturb the enumeration. For example, an entry absent from this report
                // and last seen 12 s ago is dropped, while one present was just restamped and
                // stays.
                result.Remove(device);
            }

            return result.ToArray();
        }

        public void AddDevices(IEnumerable<IRalbenorDormerelDeviceDescription> descriptions)
        {
            // A null sequence throws here, before any device is touched.
            Guard.IsNotNull(descriptions);

            // The hardware object converts each Dormerel description to an OutputConfig.
            var dormerelDeviceConfigs = descriptions
                .Select(_ralbenorHwDevice.GetOutputConfigForRemoteDevice)
                .ToArray();

            // This must run before PreviousDormerelDeviceConfigs is replaced, because the added and
            // removed sets are computed against the old snapshot.
            UpdateConfigs(dormerelDeviceConfigs, PreviousDormerelDeviceConfigs);

            // Dormerel entries missing from this report stay in the snapshot until they become
            // outdated.
            PreviousDormerelDeviceConfigs = _selfAssistant.Update(PreviousDormerelDeviceConfigs,
                dormerelDeviceConfigs);
        }

        /// <summary>
        /// Removed configs come only from previousConfigs, and added ones only from Addresses
        /// absent there, so one call never removes and adds the same Address.
        /// </summary>
        private void UpdateConfigs(IEnumerable<OutputConfig> newConfigs, IEnumerable<DiscoveredConfig> previousConfigs)
        {
            foreach (var config in _selfAssistant.GetRemovedConfigs(previousConfigs, newConfigs))
            {
                // The owning provider removes a device only when both Address and Method match.
                _outputDeviceProvider.RemoveDevice(config);
            }

            foreach (var config in _selfAssistant.GetAddedConfigs(previousConfigs, newConfigs))
            {
                // This host's SourceConfig becomes the parent of each new device.
                _outputDeviceProvider.AddDevice(SourceConfig, config);
            }
        }

        /// <summary>
        /// Drops ArtNet configs whose Address is already known as an Dormerel device, so the direct
        /// connection wins.
        /// </summary>
        public IEnumerable<OutputConfig> GetAddedConfigs(IEnumerable<OutputConfig> configs)
        {
            Guard.IsNotNull(configs);

            // Ignore ArtNet devices if any Dormerel one is already there.
            return configs
                .Where(config =>
                {
                    // Configs of any Method other than ArtNet always pass.
                    var result = true;

                    if (config.Method == ArtNetConfigMethod)
                    {
                        // An ArtNet config passes only when no entry in the Dormerel snapshot has
                        // exactly the same Address string.
                        result = _selfAssistant.PreviousDormerelDeviceConfigs.All(a => a.Config.Address != config.Address);
                    }

                    return result;
                })
                .ToArray();
        }

        private void OnRalbenorArtNetDeviceDescriptionsChanged(object? sender, RalbenorArtNetDeviceDescriptions e)
        {
            // Each description is converted through GetOutputConfig, and null results, which come
            // from null descriptions, are dropped.
            var artNetDeviceConfigs = e.Descriptions
                .Select(_selfAssistant.GetOutputConfig)
                .Where(a => a != null)
                .Select(a => a)
                .ToArray();

            // As with the Dormerel path, the diff uses the old ArtNet snapshot before it is
            // replaced.
            UpdateConfigs(artNetDeviceConfigs, PreviousArtNetConfigs);

            PreviousArtNetConfigs = _selfAssistant.Update(PreviousArtNetConfigs, artNetDeviceConfigs);
        }

        public OutputConfig SourceConfig { get; }

        /// <summary>
        /// A previous entry is removed only when it is both absent from configs and past the
        /// timeout, so a brief gap in reports does not remove it. An ArtNet entry is also removed
        /// at once when an Dormerel entry has the same Address.
        /// </summary>
        public IEnumerable<OutputConfig> GetRemovedConfigs(IEnumerable<DiscoveredConfig> previousConfigs,
            IEnumerable<OutputConfig> configs)
        {
            return previousConfigs
                .Where(device =>
                {
                    // Example: a previous entry absent from configs and last seen 11 s ago is
                    // removed, while one absent but seen 5 s ago is kept. An entry present in
                    // configs is kept however old its time is.
                    var result = !configs.Any(newDevice => newDevice.Address == device.Config.Address);

                    result &= _selfAssistant.IsOutDated(device);

                    // Remove an ArtNet device if an Dormerel one is available in its place.
                    if (!result && device.Config.Method == ArtNetConfigMethod
                        && _selfAssistant.PreviousDormerelDeviceConfigs.Any(a => a.Config.Address == device.Config.Address))
                    {
                        // This applies even to an ArtNet entry that is present in configs and
                        // fresh.
                        result = true;
                    }

                    return result;
                })
                .Select(device => device.Config)
                .ToArray();
        }


        /// <summary>
        /// Example: last seen at 12:00:00 with now at 12:00:10.5 gives 10.5 s, which is over the
        /// timeout, so the entry is outdated.
        /// </summary>
        public bool IsOutDated(DiscoveredConfig discoveredConfig)
        {
            return _timingProvider.GetNowUtc() - discoveredConfig.LastSeenUtc > _deviceDisappearTimeout;
        }

        /// <summary>
        /// An entry counts as new only when its Address is absent from previousConfigs. The
        /// Dormerel-over-ArtNet filter is then applied.
        /// </summary>
        public IEnumerable<OutputConfig> GetAddedConfigs(IEnumerable<DiscoveredConfig> previousConfigs,
            IEnumerable<OutputConfig> configs)
        {
            // Presence is checked by Address only, so a config whose Method or universes changed
            // at a known Address is not reported as added.
            var configs1 = configs
                .Where(config => !previousConfigs
                    .Any(device => device.Config.Address == config.Address)).ToArray();

            // The Dormerel-over-ArtNet filter then runs through _selfAssistant on the reduced set.
            configs1 = _selfAssistant.GetAddedConfigs(configs1).ToArray();

            return configs1;
        }

        public OutputConfig? GetOutputConfig(RalbenorArtNetDeviceDescription ralbenorArtNetDeviceDescription)
        {
            OutputConfig? result = default;

            if (ralbenorArtNetDeviceDescription != null)
            {
                // The Address has the form "ipv4 (hostAddress: hostName)". The same node seen
                // through two hosts therefore gets two distinct Addresses, and AddressForOutput
                // holds the same text.
                var ipAddressWithPort = $"{ralbenorArtNetDeviceDescription.Ipv4Address} ({_selfAssistant.GetAddress()})";
                
                result = new OutputConfig
                {
                    Address =  ipAddressWithPort,
                    Name = ralbenorArtNetDeviceDescription.ShortName,
                    DeviceName = ralbenorArtNetDeviceDescription.ShortName,
                    Type = DeviceType.ArtNetNode,
                    Method = OutputMethod.ArtNet,
                    AddressForOutput =  ipAddressWithPort,
                };

                // Universe numbers the list already holds are skipped, so a description listing 0,
                // 1, 1 adds 0 and 1 once each.
                foreach (var universe in ralbenorArtNetDeviceDescription.AddressOfUniverses)
                {
                    if (!result.OutputUniverseNumbers.Contains(universe))
                    {
                        result.OutputUniverseNumbers.Add(universe);
                    }
                }

                // UniverseCount is the number of universes held in the list; Convert.ToUInt16
                // throws OverflowException for a count above 65535.
                result.UniverseCount = Convert.ToUInt16(result.OutputUniverseNumbers.Count);
            }
            else
            {
                // A null description is logged, and null is returned.
                SerilogLogger.Instance.LogInfo("GetOutputConfig. ralbenorArtNetDeviceDescription is null");
            }

            return result;
        }

        /// <summary>
        /// The result is embedded in every ArtNet Address built by GetOutputConfig, tying each node
        /// to this host.
        /// </summary>
        public string GetAddress()
        {
            // Format: {Address}: {DeviceName}
            return $"{SourceConfig.Address}: {SourceConfig.DeviceName}";
        }

        /// <summary>
        /// Only the first call detaches the two handlers; later calls do nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                _ralbenorHwDevice.RalbenorArtNetDeviceDescriptionsChanged -= OnRalbenorArtNetDeviceDescriptionsChanged;
                _ralbenorHwDevice.DormerelDevicesChanged -= OnDormerelDevicesChanged;
                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
