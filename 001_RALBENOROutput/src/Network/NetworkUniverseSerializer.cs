using CommunityToolkit.Diagnostics;
using RALBENOR.Data.Logger;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace RALBENOR.Output.Network
{
    /// <inheritdoc cref="INetworkUniverseSerializer" />
    public class NetworkUniverseSerializer: INetworkUniverseSerializer
    {
        /// <summary>
        /// Size of serialized universe. A NetworkUniverseSerializer can only serialize data of the first call. Assumption: All calls to Serialize have same dmxAddress collection length
        /// </summary>
        private int _dataSize;

        /// <summary>
        /// Indicates, whether <see cref="Serialize(IDictionary{int, byte})" /> has been called once.
        /// </summary>
        private bool _sizeChecked;

        /// <summary>
        /// Buffers handed out by Serialize and given back through ReturnToCache are pooled here;
        /// ConcurrentBag lets other threads take and return them.
        /// </summary>
        private readonly ConcurrentBag<byte[]> _cache = new ConcurrentBag<byte[]>();

        public IRalbenorLogger Logger { get; }

        public NetworkUniverseSerializer(IRalbenorLogger logger)
        {
            Guard.IsNotNull(logger, nameof(logger));

            Logger = logger;
            // 512 * 8 gives 4096 bytes. Every buffer, whether pooled or new, has this length, and
            // ReturnToCache refuses any other length.
            _dataSize = 512 * 8;
        }


        private byte[] GetFromCache()
        {
            if (!_cache.TryTake(out var data))
            {
                // An empty pool never blocks. A fresh zeroed buffer is allocated, so under load
                // the pool grows to the largest number of buffers out at one time.
                data = new byte[_dataSize];
            }

            return data;
        }

        /// <summary>
        /// Resolves the dmx address collection into a networkable format.
        /// </summary>
        /// <param name="dmxAddress"></param>
        /// <returns></returns>
        public virtual byte[] Serialize(IDictionary<int, byte> dmxAddress)
        {
            Guard.IsNotNull(dmxAddress, nameof(dmxAddress));

            // The count is compared only on the first call. It is compared with the 4096-byte
            // buffer size, not with the 512 in the message, so up to 4096 entries pass.
            if (!_sizeChecked && dmxAddress.Count > _dataSize)
            {
                throw new ArgumentOutOfRangeException(nameof(dmxAddress), $"{nameof(dmxAddress)} has more items than {512}");
            }

            _sizeChecked = true;

            // A pooled buffer was cleared when it was returned. Addresses not in dmxAddress
            // therefore read as zero and never carry values from an earlier frame.
            var data = GetFromCache();

            foreach (var (bindex, value) in dmxAddress)
            {
                // Keys are used directly as byte offsets. A key below 0 or at or above 4096 throws
                // IndexOutOfRangeException, whatever the count check allowed.
                data[bindex] = value;
            }

            return data;
        }

        /// <inheritdoc />
        /// <remarks>This implementations adds returned to <see cref="_cache" /> after clearing.</remarks>
        public void ReturnToCache(byte[] data)
        {
            Guard.IsNotNull(data, nameof(data));
            // Only buffers of exactly the pool size are accepted, so GetFromCache never hands out
            // one that is too short.
            Guard.IsEqualTo(data.Length, _dataSize, nameof(data));

            // Clearing happens before the buffer goes back into the bag. Another thread can take
            // it as soon as Add runs.
            Array.Clear(data, 0, data.Length);

            _cache.Add(data);
        }
    }
}
