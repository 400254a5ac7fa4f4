/*
 * Turns a combined frame buffer into Art-Net DMX output for one configured target address. On each
 * SendAsync call, the output config wrapper lists the universe bindings, cuts a slice of the
 * buffer for each binding and maps it to an output universe number. Each slice then goes as one
 * DMX packet through the shared ArtNetMonitor singleton. Open and Close only toggle a flag; while
 * it is set, sends are dropped.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Output.OutputDevices;
using ArtNet.Packets;

namespace RALBENOR.Output
{
    public class ArtNetConnector : OutputDevice
    {
        private readonly string _name;
        private IPAddress TargetAddress { get; } = IPAddress.Any;
        private ArtNetMonitor Sender { get; }
        private bool _isClosed;
        private readonly IOutputConfigWrapper _outputConfigWrapper;

        /// <summary>
        /// One packet object is reused for every universe and every call. SendUniverse overwrites
        /// its data and universe before each send.
        /// </summary>
        private readonly ArtNetDmxPacket _dmxPacket = new ArtNetDmxPacket();

        private static readonly ImmutableHashSet<OutputMethod> SUPPORTED_METHODS = ImmutableHashSet.Create(OutputMethod.Unicast, OutputMethod.Broadcast);

        public ArtNetConnector(OutputConfig config, IDataFabric dataFabric)
        {
            Guard.IsNotNull(config, nameof(config));
            Guard.IsNotNull(dataFabric, nameof(dataFabric));
            _name = config.Name;
            Sender = ArtNetMonitor.Instance;
            // This replaces the IPAddress.Any default; Parse throws if the configured address is
            // not a valid IP literal.
            TargetAddress = IPAddress.Parse(config.Address);
            PortName = TargetAddress.ToString();
            _outputConfigWrapper = dataFabric.CreateOutputConfigWrapper(config);
        }

        public override void Open()
        {
            _isClosed = false;
        }

        public override ValueTask SendAsync(OutputConfig config, byte[] data, CancellationToken cancellationToken)
        {
            Guard.IsNotNull(config, nameof(config));
            // After Close, the call completes at once without sending anything.
            if (_isClosed)
            {
                return ValueTask.CompletedTask;
            }
            foreach (var universeBindingDescription in _outputConfigWrapper.GetUniverseBindings())
            {
                var universeData = _outputConfigWrapper.GetUniverseData(universeBindingDescription.RalbenorUniverseNumber, data);
                var outputUniverse = _outputConfigWrapper.GetOutputUniverseNumber(universeBindingDescription);
                SendUniverse(config, universeData, outputUniverse);
            }
            return ValueTask.CompletedTask;
        }

        private void SendUniverse(OutputConfig config, byte[] data, ushort universeId)
        {
            // Each universe slice must be exactly 512 bytes, one full DMX universe, or Guard
            // throws.
            Guard.HasSizeEqualTo(data, 512, nameof(data));
            _dmxPacket.DmxData = data;
            _dmxPacket.Universe = universeId;
            // Broadcast or unicast is read from the config passed to this send, not from the
            // config given to the constructor.
            var enableBroadcast = config.Method == OutputMethod.Broadcast;
            Sender.Send(_dmxPacket, enableBroadcast, TargetAddress);
        }

        public override void Close()
        {
            _isClosed = true;
        }

        public override string GetName()
        {
            return _name;
        }

        public override ICollection<OutputMethod> GetSupportedMethods()
        {
            return SUPPORTED_METHODS;
        }

        public override bool IsConnected => !_isClosed;
    }
}
