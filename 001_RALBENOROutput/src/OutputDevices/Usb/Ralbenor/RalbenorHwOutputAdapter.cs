/*
 * Presents one target device, reached through a Ralbenor hardware device, as an output device. Its
 * name, port and supported method come from the target's config, while connecting and reconnecting
 * go through the device container using the hardware device's endpoint. SendAsync cuts a fixed
 * 4096-byte frame into 512-byte universes and sends each one to the target's IP address, choosing
 * universes either by the config's universe bindings or by position.
 */
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using RALBENOR.Output.OutputDevices.Serializers;
using DORMEREL.Devices;
using CommunityToolkit.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Output.OutputDevices.Usb.Ralbenor
{
    public sealed class RalbenorHwOutputAdapter : IOutputDevice
    {
        private readonly IDataFabric _dataFabric;
        private readonly IRalbenorLogger _logger;
        private readonly IDeviceContainer _deviceContainer;
        private readonly IOutputHub _outputHub;
        private readonly IRalbenorHwDevice _ralbenorDevice;
        private readonly OutputConfig _targetDeviceConfig;

        public RalbenorHwOutputAdapter
            (IRalbenorHwDevice ralbenorDevice, OutputConfig targetDeviceConfig, 
            IOutputHub outputHub, 
            IDeviceContainer deviceContainer,
            IRalbenorLogger logger,
            IDataFabric dataFabric)
        {
            Guard.IsNotNull(ralbenorDevice);
            Guard.IsNotNull(targetDeviceConfig);
            Guard.IsNotNull(outputHub);
            Guard.IsNotNull(deviceContainer);
            Guard.IsNotNull(logger);
            Guard.IsNotNull(dataFabric);

            _ralbenorDevice = ralbenorDevice;
            _targetDeviceConfig = targetDeviceConfig;
            _outputHub = outputHub;
            _deviceContainer = deviceContainer;
            _logger = logger;
            _dataFabric = dataFabric;

        }

        public IOutputDeviceLogger DeviceInteropLogger { get; set; }

        /// <summary>
        /// Not set by the constructor, so it holds the enum's default until assigned.
        /// </summary>
        public DeviceType DeviceType { get; set; }

        public event DataReceivedHandler DataReceived;

        public string PortName { get => _targetDeviceConfig.AddressForOutput; }

        /// <summary>
        /// Looked up in the container on each read rather than cached.
        /// </summary>
        public bool IsConnected => _deviceContainer.GetConnectedDevice(_ralbenorDevice.EndpointDescription, _logger).CheckConnected();

        public void Close() { }

        public IOutputDeviceLocker CreateOutputLock()
        {
            return _outputHub.Lock(_ralbenorDevice.EndpointDescription);
        }

        public string GetName() => _targetDeviceConfig.Name;
        /// <summary>
        /// Returns a new single-item list on each call, holding the target config's method.
        /// </summary>
        public ICollection<OutputMethod> GetSupportedMethods() =>
            new List<OutputMethod>(1) { _targetDeviceConfig.Method };

        public Task ReconnectAsync(CancellationToken cancellationToken)
        {
            var deviceEndpoint = _ralbenorDevice.EndpointDescription;
            return _deviceContainer.ReconnectAsync(deviceEndpoint, _logger, cancellationToken);
        }

        public async Task ReconnectAsync(IOutputDeviceLocker deviceLock, CancellationToken cancellationToken)
        {
            // The lock is taken before reconnecting and released in finally, so a failed or
            // cancelled reconnect still unlocks.
            deviceLock.Lock();

            try
            {
                await ReconnectAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                deviceLock.Unlock();
            }
        }

        public ValueTask SendAsync(OutputConfig config, byte[] data, CancellationToken cancellationToken)
        {
            const int artnetDMXDataLength = 512;
            // The frame must hold exactly 8 universes of 512 bytes, 4096 bytes in all, or the
            // guard throws.
            Guard.HasSizeEqualTo(data, 8 * artnetDMXDataLength);
            var ipString = _ralbenorDevice.GetTargetDeviceAddress(_targetDeviceConfig);
            // IPAddress.Parse throws FormatException when the target address string is not a valid
            // IP address.
            var ipAddress = System.Net.IPAddress.Parse(ipString);
            var outputConfigWrapper = _dataFabric.CreateOutputConfigWrapper(config);
            var universeBindings = outputConfigWrapper.GetUniverseBindings().ToArray();

            // When bindings are present they alone decide which universes are sent; the positional
            // loop below runs only when there are none.
            if (universeBindings.Any())
            {
                foreach (var binding in universeBindings)
                {
                    var universeSourceNumber = binding.RalbenorUniverseNumber;
                    var universeTargetNumber = outputConfigWrapper.GetOutputUniverseNumber(binding);
                    // The source universe number is turned into an offset and scaled by 512, so an
                    // offset of 2 selects bytes 1024 to 1535.
                    var indexSource = (MidiUtils.ConvertHumanReadableIndexToOffset(universeSourceNumber) * artnetDMXDataLength);
                    var indexEnd = indexSource + artnetDMXDataLength;
                    var dataToSend = data[indexSource..indexEnd];
                    _ralbenorDevice.SendDmxUniverseDeviceUpdate(dataToSend, ipAddress, universeTargetNumber);
                }
            }
            else
            {
                // Without bindings, universe i takes bytes i*512 to i*512+511, so i = 3 reads
                // bytes 1536 to 2047; a UniverseCount above 8 runs past the frame and the range
                // throws.
                for (int i = 0; i < config.UniverseCount; i++)
                {
                    var indexSource = i * artnetDMXDataLength;
                    var indexEnd = indexSource + artnetDMXDataLength;
                    // The target number defaults to the human-readable index of i and is replaced
                    // by OutputUniverseNumbers[i] when that list is long enough.
                    ushort num = Convert.ToUInt16(MidiUtils.ConvertOffsetToHumanReadableIndex(i));
                    var dataToSend = data[indexSource..indexEnd];

                    var output = config.OutputUniverseNumbers;

                    if (output.Count > i)
                    {
                        num = output[i];
                    }

                    _ralbenorDevice.SendDmxUniverseDeviceUpdate(dataToSend, ipAddress, num);
                }
            }

            // Every universe has been sent by the time this already-completed task is returned.
            return ValueTask.CompletedTask;
        }
    }
}
