/*
 * Declares asynchronous, cancellable sending of an int-keyed channel-value map over the network
 * within a millisecond interval.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Output.Network
{
    public interface INetworkUniverseSender
    {
        ValueTask SendOutputAsync(IDictionary<int, byte> universeState, int sendWithinIntrvalMilliseconds,
            CancellationToken cancellationToken);
    }
}
