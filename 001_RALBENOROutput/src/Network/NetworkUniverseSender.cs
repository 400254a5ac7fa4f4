/*
 * Turns a universe state, a map from int to byte, into one serialized buffer and hands it to the
 * output service, which sends it to each connected device in parallel within the given interval.
 */
using RALBENOR.Data;
using CommunityToolkit.Diagnostics;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Output.Network
{

    public sealed class NetworkUniverseSender : INetworkUniverseSender
    {
        public NetworkUniverseSender(IOutputService outputService, INetworkUniverseSerializer serializer)
        {
            Guard.IsNotNull(outputService);
            Guard.IsNotNull(serializer);

            OutputService = outputService;
            Serializer = serializer;
        }

        public IOutputService OutputService { get; }

        public INetworkUniverseSerializer Serializer { get; }

        public async ValueTask SendOutputAsync(IDictionary<int, byte> universeState, int sendWithinIntervalMilliseconds, CancellationToken cancellationToken)
        {
            Guard.IsNotNull(universeState);
            var dataToSend = Serializer.Serialize(universeState);
            await OutputService.SendOutputInParallelForEachConnectedDeviceAsync(dataToSend, sendWithinIntervalMilliseconds, cancellationToken);
            // The buffer goes back to the serializer's cache only after the parallel send has
            // finished, so it is not reused while devices may still be reading it.
            Serializer.ReturnToCache(dataToSend);
        }
    }

}
