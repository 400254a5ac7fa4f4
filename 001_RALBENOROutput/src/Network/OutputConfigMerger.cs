/*
 * Decides whether two discovered output configs describe one device, and combines them into a
 * single config. Two configs are mergeable when both have the same non-empty Address; if their
 * types differ, one must serve as the ESP config and the other as the Art-Net config. Merge ORs
 * the flags, takes the larger MaxUniverse and unions the universe numbers. It takes the remaining
 * fields from the Serf-method side when types match, or splits them between the ESP and Art-Net
 * sides when they differ.
 */
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using System;
using System.Linq;

namespace RALBENOR.Output.Network
{
    public sealed class OutputConfigMerger : IOutputConfigMerger
    {
        private readonly IRalbenorLogger _logger = SerilogLogger.Instance;

        public bool Mergeable(OutputConfig config0, OutputConfig config1)
        {
            var mergeable = false;
            // A null on either side, or an empty address on either side, leaves the result false.
            if (config0 is { } && config1 is { })
            {
                var address0 = config0.Address;
                var address1 = config1.Address;

                if (!string.IsNullOrEmpty(address0) && !string.IsNullOrEmpty(address1))
                {
                    // Both configs at the same address string give true here; the type check below
                    // can still turn it false.
                    mergeable = address0 == address1;
                }

                // special case: RALBENOR2 with ESP board is discovered - as ESP device and as Ethernet device
                if (mergeable && config0.Type != config1.Type)
                {
                    // The types differ, so the pair only counts when one config can be taken as
                    // the ESP side and the other as the Art-Net side.
                    var (espConfig, artNetconfig) = GetEspAndArtNetConfigs(config0, config1);

                    if (espConfig is null || artNetconfig is null)
                    {
                        mergeable = false;
                    }
                }
            }

            return mergeable;
        }


        private static (OutputConfig EspConfig, OutputConfig ArtNetConfig) GetEspAndArtNetConfigs(params OutputConfig[] configs)
        {
            // A MidiStageBox config is preferred over a MidiStageBoxWithEthernet one as the ESP
            // side.
            var espConfig = configs.FirstOrDefault(o => o.Type == DeviceType.MidiStageBox);

            espConfig ??= configs.FirstOrDefault(o => o.Type == DeviceType.MidiStageBoxWithEthernet);

            // The Art-Net side must be a config other than the ESP one, of type Ethernet or
            // MidiStageBoxWithEthernet; the "or" belongs to the pattern on Type. For example,
            // Ethernet plus MidiStageBoxWithEthernet takes the latter as ESP and the Ethernet one
            // as Art-Net.
            var artNetconfig = configs.FirstOrDefault(o => !o.Equals(espConfig) && o.Type is DeviceType.Ethernet or DeviceType.MidiStageBoxWithEthernet);

            return (espConfig, artNetconfig);
        }

        public OutputConfig Merge(OutputConfig config0, OutputConfig config1)
        {
            Guard.IsNotNull(config0, nameof(config0));
            Guard.IsNotNull(config1, nameof(config1));

            _logger.LogDebug($"Merging outputConfigs. Config0: {config0}. Config1: {config1}");

            // Flags are ORed, so the merged device counts as configurable, enabled or connected if
            // either source is.
            var isConfigurable = config0.IsConfigurable || config1.IsConfigurable;
            var isEnabled = config0.IsEnabled || config1.IsEnabled;
            var isConnected = config0.IsConnected || config1.IsConnected;
            var maxUniverse = Math.Max(config0.MaxUniverse, config1.MaxUniverse);
            // config0's serial number wins unless it is null or empty.
            var serialNumber = string.IsNullOrEmpty(config0.SerialNumber)
                ? config1.SerialNumber
                : config0.SerialNumber;
            // Union drops duplicates and the list is then sorted; for example, {3,1} and {1,2}
            // become [1,2,3], and UniverseCount below becomes 3.
            var outputUniverses =
                config0.OutputUniverseNumbers
                .Union(config1.OutputUniverseNumbers)
                .OrderBy(u => u)
                .ToList();

            string addressForOutput, name, deviceName;
            DeviceType type;
            OutputMethod method;
            string macAddress, networkMask;
            bool canBeEnabledByUser;

            if (config0.Type == config1.Type)
            {
                addressForOutput = config0.AddressForOutput;
                canBeEnabledByUser = config0.CanBeEnabledByUser || config1.CanBeEnabledByUser;
                type = config0.Type;
                // With equal types, Method, Name and DeviceName come from config0 only when its
                // method is Serf, otherwise from config1; AddressForOutput and MacAddress always
                // come from config0.
                method = config0.Method == OutputMethod.Serf ? config0.Method : config1.Method;
                macAddress = config0.MacAddress;
                name = config0.Method == OutputMethod.Serf ? config0.Name : config1.Name;
                networkMask = string.IsNullOrEmpty(config0.NetworkMask) ? config1.NetworkMask : config0.NetworkMask;
                deviceName = config0.Method == OutputMethod.Serf ? config0.DeviceName : config1.DeviceName;
            }
            else
            {
                // Different types reuse the same ESP/Art-Net split as Mergeable. Network fields
                // come from the Art-Net side and names from the ESP side, and the result is typed
                // MidiStageBoxWithEthernet.
                var (espConfig, artNetConfig) = GetEspAndArtNetConfigs(config0, config1);

                if (espConfig is { } && artNetConfig is { })
                {
                    addressForOutput = artNetConfig.AddressForOutput;
                    canBeEnabledByUser = true;
                    deviceName = espConfig.DeviceName;
                    type = DeviceType.MidiStageBoxWithEthernet;
                    method = artNetConfig.Method;
                    macAddress = artNetConfig.MacAddress;
                    name = espConfig.Name;
                    networkMask = artNetConfig.NetworkMask;
                }
                else
                {
                    // Reached when the types differ but no ESP/Art-Net pair is found, the same
                    // case Mergeable reports as false.
                    throw new NotSupportedException($"Not supported merging for configTypes. Config0: {config0.Type}. Config1: {config1.Type}");
                }
            }

            // Address comes from config0; for a mergeable pair it equals config1's address.
            var merged = new OutputConfig
            {
                Address = config0.Address,
                AddressForOutput = addressForOutput,
                CanBeEnabledByUser = canBeEnabledByUser,
                DeviceName = deviceName,
                IsConfigurable = isConfigurable,
                IsEnabled = isEnabled,
                IsConnected = isConnected,
                MacAddress = macAddress,
                MaxUniverse = maxUniverse,
                Method = method,
                Name = name,
                NetworkMask = networkMask,
                SerialNumber = serialNumber,
                Type = type,
                OutputUniverseNumbers = outputUniverses,
                UniverseCount = (ushort)outputUniverses.Count
            };

            _logger.LogDebug($"Merged outputConfigs. Result: {merged}");

            return merged;
        }
    }
}
