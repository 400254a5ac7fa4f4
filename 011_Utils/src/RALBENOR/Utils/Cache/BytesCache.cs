/*
 * Process-wide pool of byte arrays keyed by exact length. Get pops a previously returned array of
 * that length or allocates a new one. Return pushes any array onto the stack for its length,
 * creating that stack on demand.
 */
using System;
using System.Collections.Concurrent;
using CommunityToolkit.Diagnostics;

namespace RALBENOR.Utils.Cache
{
    public sealed class BytesCache
    {
        private static readonly Lazy<BytesCache> _instance = new(() => new BytesCache());

        public static BytesCache Instance => _instance.Value;
        private readonly ConcurrentDictionary<int, ConcurrentStack<byte[]>> _cache = new();

        private BytesCache()
        {
        }

        /// <summary>
        /// Size must be positive. A reused array keeps whatever contents it had when it was
        /// returned, while a freshly allocated one is zeroed.
        /// </summary>
        public byte[] Get(int size)
        {
            Guard.IsGreaterThan(size, 0);

            if (!_cache.TryGetValue(size, out var stack))
            {
                //  If the stack does not exist, create it on demand
                stack = new ConcurrentStack<byte[]>();

                _cache.AddOrUpdate(size, stack, (key, value) => stack);
                _cache[size] = stack;
            }

            if (!stack.TryPop(out var cache))
            {
                cache = new byte[size];
            }

            return cache;
        }

        /// <summary>
        /// Null is rejected. Arrays of any length are accepted, so each new length adds its own
        /// stack to the dictionary.
        /// </summary>
        public void Return(byte[] bytes)
        {
            Guard.IsNotNull(bytes);

            var size = bytes.Length;

            if (!_cache.TryGetValue(size, out var stack))
            {
                //  If the stack does not exist, create it on demand
                stack = new ConcurrentStack<byte[]>();

                _cache.AddOrUpdate(size, stack, (key, value) => stack);
                _cache[size] = stack;
            }

            stack.Push(bytes);
        }
    }
}
