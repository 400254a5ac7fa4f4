/*
 * Keeps the live list of proxy devices and the per-host providers that feed it.
 * AddDeviceProviderHost gets a hardware object for a host config and wraps it in a
 * RalbenorHwDeviceProvider, which calls back into AddDevice and RemoveDevice as reports arrive;
 * scanning then starts. AddDevice matches existing devices on Address only, while RemoveDevice
 * matches on Address and Method. RemoveDeviceProviderHost disposes the host's provider, which
 * detaches it from the hardware events, but leaves devices already in the list untouched.
 */
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Devices;
using RALBENOR.Data.Logger;
using RALBENOR.Output.OutputDevices;
using DORMEREL.Devices;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace RALBENOR.Output.DeviceProviders
{
    /// <summary>
    /// Holds the live proxy device list and one RalbenorHwDeviceProvider per hardware host. Devices are
    /// keyed by Address.
    /// </summary>
    public sealed class OutputDeviceProvider : IOutputDeviceProvider
    {
        private readonly ITimingProvider _timingProvider;
        private readonly IDeviceFabric _deviceFabric;
        private readonly IOutputDeviceClassificator _outputDeviceClassificator;
        private readonly IRalbenorLogger _logger;
        private readonly IOutputHub _outputHub;
        /// <summary>
        /// Searched in RemoveDeviceProviderHost by comparing each SourceConfig with == against the
        /// config passed in.
        /// </summary>
        private List<RalbenorHwDeviceProvider> _deviceProviders = new();

        public OutputDeviceProvider(IOutputHub outputHub,
            IRalbenorLogger logger,
            IOutputDeviceClassificator outputDeviceClassificator,
            IDeviceFabric deviceFabric,
            ITimingProvider timingProvider)
        {
            Guard.IsNotNull(outputHub);
            Guard.IsNotNull(logger);
            Guard.IsNotNull(outputDeviceClassificator);
            Guard.IsNotNull(deviceFabric);
            Guard.IsNotNull(timingProvider);

            _outputHub = outputHub;
            _logger = logger;
            _outputDeviceClassificator = outputDeviceClassificator;
            _deviceFabric = deviceFabric;
            _timingProvider = timingProvider;
            Devices = new ObservableCollection<IProxyDevice>();
        }

        public ObservableCollection<IProxyDevice> Devices { get; }

        public void AddDeviceProviderHost(OutputConfig config)
        {
            _logger.LogDeviceInterop($"OutputDeviceProvider Adding device provider host for {config}.");
            _logger.LogDeviceInterop($"OutputHub: {_outputHub}.");
            _logger.LogDeviceInterop($"OutputDeviceClassificator: {_outputDeviceClassificator}.");

            // The classificator picks the hardware object for this host config and receives the
            // output hub along with it.
            var hw = _outputDeviceClassificator.GetRalbenorHwDevice(config, _outputHub);
            // The provider subscribes to the hardware and loads its current Dormerel devices before
            // scanning starts.
            var provider = new RalbenorHwDeviceProvider(
                config,
                this,
                hw,
                _timingProvider);

            // Start scanning for devices.
            hw.StartScanningDevices();

            // There is no duplicate check, so adding the same config twice keeps two providers and
            // two event subscriptions.
            _deviceProviders.Add(provider);
        }

        public void RemoveDeviceProviderHost(OutputConfig config)
        {
            _logger.LogDeviceInterop($"OutputDeviceProvider Remove device provider host for {config}.");

            // Only the first matching provider is removed; an unknown config does nothing.
            var provider = _deviceProviders.Find(provider => provider.SourceConfig == config);
            
            if (provider != null)
            {
                _deviceProviders.Remove(provider);
                provider.Dispose();
            }
        }

        public void AddDevice(OutputConfig? parent, OutputConfig? config)
        {
            // A null config is ignored.
            if (config != null)
            {
                _logger.LogDebug($"OutputDeviceProvider. AddDevice: {parent}, {config}");

                // Lookup is by Address alone, so a config with another Method at the same Address
                // counts as already present.
                var currentDevice = Devices
                    .FirstOrDefault(device => device.Device.Address == config.Address);

                if (currentDevice == null)
                {
                    // parent is passed with the null-forgiving operator, so a null parent reaches
                    // the device fabric as it is.
                    var proxyDevice = _deviceFabric.CreateProxyDevice(parent!, config);

                    Devices.Add(proxyDevice);

                    _logger.LogDebug($"OutputDeviceProvider AddDevice {config} added to the list of devices.");
                }
                else
                {
                    // For a known device only the universe numbers are refreshed, and only when
                    // the sequences differ in content or order. For example, [1, 2] against [2, 1]
                    // counts as different and is copied; other config changes are not applied.
                    if (!currentDevice.Device.OutputUniverseNumbers.SequenceEqual(config.OutputUniverseNumbers))
                    {
                        currentDevice.Device.OutputUniverseNumbers = config.OutputUniverseNumbers;
                    }
                }
            }
        }

        /// <summary>
        /// A null config, or one whose Address and Method no device has, is ignored. The Method
        /// keeps the removal of an ArtNet entry from taking the Dormerel device at the same Address.
        /// </summary>
        public void RemoveDevice(OutputConfig config)
        {
            if (config != null)
            {
                var deviceProxy = Devices
                    .FirstOrDefault(device => device.Device.Address == config.Address && device.Device.Method == config.Method);

                if (deviceProxy != null)
                {
                    Devices.Remove(deviceProxy);

                    _logger.LogDebug($"Device {config} removed from the list of devices.");
                }
            }
        }
    }
}
