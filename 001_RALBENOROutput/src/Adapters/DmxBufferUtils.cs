using System;
using System.Buffers;
using System.Runtime.CompilerServices;
using RALBENOR.Utils;

namespace RALBENOR.Output.Adapters
{
    /// <summary>
    /// Shared DMX buffer operations.
    /// </summary>
    public static class DmxBufferUtils
    {
        /// <summary>
        /// Deprecated: per-buffer multiplier cannot distinguish dimmable from non-dimmable channels.
        /// Use <c>IOutputTransform.Apply(value, slot)</c> with channel-aware slot info instead.
        /// For legacy callers: broadcast approximation (no NonDim protection).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        [Obsolete("Use OutputTransform instead. Grand Master scaling is now channel-aware and handled by IOutputTransform.Apply.")]
        public static void ScaleAndCopy(
            ReadOnlySpan<byte> source, Span<byte> dest, double masterLevel)
        {
            // Copies min(source, dest) bytes. The cast truncates, so source 200 at level 0.5 gives
            // 100, and 255 at 0.5 gives 127.
            for (var i = 0; i < source.Length && i < dest.Length; i++)
                dest[i] = (byte)(source[i] * masterLevel);
        }
    }
}
