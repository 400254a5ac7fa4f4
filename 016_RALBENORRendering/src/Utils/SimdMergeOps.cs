using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.X86;

namespace RALBENOR.Rendering.Utils;

/// <summary>
/// SIMD-accelerated multi-output merge operations for ScreenMapper.
/// Provides optimized per-channel max, sum, and average operations
/// for combining multi-output buffers on the hot path.
///
/// Uses Vector128/Vector256 hardware intrinsics:
/// - x64: Avx2 (256-bit, 32 bytes/op)
/// - ARM64: AdvSimd (128-bit, 16 bytes/op)
/// Other hardware uses the scalar path.
/// </summary>
public static partial class SimdMergeOps
{
    /// <summary>
    /// Hardware accelerator detection result.
    /// </summary>
    public enum SimdLevel
    {
        Scalar,
        Neon,     // ARMv8 AdvSimd
        Sse2,     // x86 baseline
        Avx2      // x86 modern
    }

    /// <summary>
    /// The SIMD level available on the current hardware.
    /// </summary>
    public static SimdLevel CurrentSimdLevel
    {
        get
        {
            // Avx2 is checked first. AdvSimd and Sse2 belong to different architectures, so at
            // most one of the two later checks can be true on a given machine.
            if (Avx2.IsSupported) return SimdLevel.Avx2;
            if (AdvSimd.IsSupported) return SimdLevel.Neon;
            if (Sse2.IsSupported) return SimdLevel.Sse2;
            return SimdLevel.Scalar;
        }
    }

    /// <summary>
    /// Returns a diagnostic description of the active SIMD path and vector width.
    /// Useful for startup logging.
    /// </summary>
    public static string GetSimdDiagnostics()
    {
        var level = CurrentSimdLevel;
        // Width is in bytes per vector operation. The scalar path reports 1 because it handles one
        // byte per step.
        var width = level switch
        {
            SimdLevel.Avx2  => 32,   // 256-bit / 8 = 32 bytes
            SimdLevel.Neon  => 16,   // 128-bit / 8 = 16 bytes
            SimdLevel.Sse2  => 16,   // 128-bit / 8 = 16 bytes
            _               => 1     // byte = 1 byte
        };
        var backend = level switch
        {
            SimdLevel.Avx2  => "Avx2.Max / Avx2.AddSaturate",
            SimdLevel.Neon  => "AdvSimd.Max / AdvSimd.AddSaturate",
            SimdLevel.Sse2  => "Sse2.Max / Sse.AddSaturate",
            _               => "scalar fallback"
        };
        return $"SimdMergeOps: {level} ({width}-byte vectors) — {backend}"
            + $" [Avx2={Avx2.IsSupported}, Neon={AdvSimd.IsSupported}, Sse2={Sse2.IsSupported}";
    }

    // ================================================================
    // BYTE (8-bit) BATCH OPERATIONS
    //
    // For SDR (8-bit) colorspace merges.
    // With AVX2 32 bytes per op, with NEON 16 bytes per op.
    // ================================================================

    /// <summary>
    /// Per-pixel channel MAX of incoming byte buffer into current byte buffer.
    /// Used for max/brightest mode when 8-bit SDR colorspace is active.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static unsafe void BatchMax(byte* current, byte* incoming, int count)
    {
        // The count must not exceed the number of elements that both pointers address. The vector
        // loop and the scalar tail share this index, so the tail resumes exactly where the vector
        // loop stopped.
        int i = 0;

        // AVX2: 32 bytes per iteration
        if (Avx2.IsSupported)
        {
            // The bound is written as count - 32 so a vector is loaded only when 32 whole bytes
            // remain. With count below 32 the bound is negative and the loop is skipped. With
            // count 0 or negative, every loop here is skipped. For count 70, the vector loop
            // covers 0..63 and the tail covers 64..69.
            for (; i <= count - 32; i += 32)
            {
                // These are unaligned loads, so neither buffer needs 32-byte alignment.
                var curVec = Avx.LoadVector256(current + i);
                var inVec = Avx.LoadVector256(incoming + i);
                var maxVec = Avx2.Max(curVec, inVec);
                // The result is written back over current in place, and incoming is only read.
                Avx.Store(current + i, maxVec);
            }
        }
        // NEON: 16 bytes per iteration
        else if (AdvSimd.IsSupported)
        {
            for (; i <= count - 16; i += 16)
            {
                var curVec = AdvSimd.LoadVector128(current + i);
                var inVec = AdvSimd.LoadVector128(incoming + i);
                var maxVec = AdvSimd.Max(curVec, inVec);
                AdvSimd.Store(current + i, maxVec);
            }
        }

        // Scalar tail — handles remaining bytes
        for (; i < count; i++)
        {
            // The result matches the vector Max for unsigned bytes.
            if (incoming[i] > current[i])
                current[i] = incoming[i];
        }
    }

    /// <summary>
    /// Per-pixel channel ADD-SATURATE of incoming byte buffer into accumulator.
    /// Prevents u8 overflow past 255 via saturation arithmetic.
    /// Used for additive/sum mode in 8-bit SDR colorspace.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static unsafe void BatchAddSaturate(byte* accumulator, byte* incoming, int count)
    {
        int i = 0;

        // AVX2: 32 bytes per iteration
        if (Avx2.IsSupported)
        {
            // The bound works the same way as in BatchMax: only whole 32-byte blocks go through
            // the vector loop, and a short or empty count skips straight to the tail.
            for (; i <= count - 32; i += 32)
            {
                var curVec = Avx.LoadVector256(accumulator + i);
                var inVec = Avx.LoadVector256(incoming + i);
                var sumVec = Avx2.AddSaturate(curVec, inVec);
                Avx.Store(accumulator + i, sumVec);
            }
        }
        // NEON: 16 bytes per iteration
        else if (AdvSimd.IsSupported)
        {
            for (; i <= count - 16; i += 16)
            {
                var curVec = AdvSimd.LoadVector128(accumulator + i);
                var inVec = AdvSimd.LoadVector128(incoming + i);
                var sumVec = AdvSimd.AddSaturate(curVec, inVec);
                AdvSimd.Store(accumulator + i, sumVec);
            }
        }

        // Scalar tail
        for (; i < count; i++)
        {
            // The sum is formed in int so it cannot wrap before the clamp. For example, 200 + 100
            // = 300 is clamped to 255, matching the saturating vector add.
            int sum = accumulator[i] + incoming[i];
            accumulator[i] = (byte)(sum > 255 ? 255 : sum);
        }
    }

    /// <summary>
    /// Zero out a byte buffer using SIMD.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static unsafe void BatchZero(byte* buffer, int count)
    {
        int i = 0;

        // AVX2: 32 bytes per iteration
        if (Avx2.IsSupported)
        {
            var zeroVec = Vector256<byte>.Zero;
            // All stores are unaligned, so any buffer start works.
            for (; i <= count - 32; i += 32)
                Avx.Store(buffer + i, zeroVec);
        }
        // NEON: 16 bytes per iteration
        else if (AdvSimd.IsSupported)
        {
            var zeroVec = Vector128<byte>.Zero;
            for (; i <= count - 16; i += 16)
                AdvSimd.Store(buffer + i, zeroVec);
        }

        // Scalar tail
        for (; i < count; i++)
            buffer[i] = 0;
    }

    /// <summary>
    /// Zero out an int (u32) buffer using SIMD.
    /// Used for averaging mode: clears the sum accumulator before merging.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static unsafe void BatchZero(int* buffer, int count)
    {
        int i = 0;

        if (Avx2.IsSupported)
        {
            var zeroVec = Vector256<int>.Zero;
            // Each 256-bit store clears 8 ints, so the step and bound are in ints, not bytes.
            for (; i <= count - 8; i += 8)
                Avx.Store(buffer + i, zeroVec);
        }
        else if (AdvSimd.IsSupported)
        {
            var zeroVec = Vector128<int>.Zero;
            // Each 128-bit store clears 4 ints.
            for (; i <= count - 4; i += 4)
                AdvSimd.Store(buffer + i, zeroVec);
        }

        // Scalar tail
        for (; i < count; i++)
            buffer[i] = 0;
    }

    /// <summary>
    /// Batch average: divides accumulated sums by counts per LED,
    /// using a bit shift when the count is a power of 2.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static unsafe void BatchAverage(int* sums, int* counts, byte* output, int ledCount)
    {
        int i = 0;

        if (Avx2.IsSupported)
        {
            // Process 8 LEDs at a time
            int avxEnd = ledCount - 8;
            for (; i <= avxEnd; i += 8)
            {
                for (int j = 0; j < 8; j++)
                {
                    int idx = i + j;
                    // A count of 0 means no output contributed to this LED, so it is written as 0.
                    // This also avoids a division by zero.
                    int c = counts[idx];
                    if (c == 0)
                        output[idx] = 0;
                    else if (c == 1)
                        output[idx] = (byte)sums[idx];
                    else if ((c & (c - 1)) == 0) // Power of 2 — can use bit shift
                    {
                        // For a power of two, Log2 gives the exact exponent. For example, c = 4
                        // gives shift = 2, and a sum of 1000 >> 2 gives 250, the same as 1000 / 4
                        // for non-negative sums.
                        int shift = BitOperations.Log2((uint)c);
                        // The & 0x1F mask keeps the shift count in 0..31, the range an int shift
                        // uses.
                        output[idx] = (byte)(sums[idx] >> (shift & 0x1F));
                    }
                    else
                    {
                        output[idx] = (byte)(sums[idx] / c);
                    }
                }
            }
        }

        // Scalar tail for remaining LEDs
        for (; i < ledCount; i++)
        {
            // The tail gives the same results as the block above, using plain division for every
            // count of 2 or more.
            int c = counts[i];
            if (c == 0)
                output[i] = 0;
            else if (c == 1)
                output[i] = (byte)sums[i];
            else
                output[i] = (byte)(sums[i] / c);
        }
    }

    /// <summary>
    /// Byte copy from a span to a span.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void BatchCopy(ReadOnlySpan<byte> source, Span<byte> destination)
    {
        // CopyTo throws if destination is shorter than source, and it handles overlapping spans.
        source.CopyTo(destination);
    }

    // ================================================================
    // INT ACCUMULATOR OPERATIONS (8-bit source)
    // ================================================================

    /// <summary>
    /// Sum accumulation: adds byte source to int accumulator.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static unsafe void BatchAccumulateSum(int* sums, byte* incoming, int count)
    {
        int i = 0;
        // Each byte adds at most 255, so an int sum can absorb about 8.4 million additions before
        // it could overflow.
        for (; i < count; i++)
            sums[i] += incoming[i];
    }

    /// <summary>
    /// Clamp + pack from int sums to byte output.
    /// Used in average finalization: int sums → byte output.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static unsafe void BatchClampToByte(int* sums, byte* output, int count)
    {
        int i = 0;
        for (; i < count; i++)
        {
            int val = sums[i];
            // Values are clamped to 0..255 before the cast, so negative sums become 0 and large
            // sums become 255.
            output[i] = (byte)(val > 255 ? 255 : (val < 0 ? 0 : val));
        }
    }

    // ================================================================
    // U16 (16-bit) BATCH OPERATIONS
    //
    // For 16-bit colorspace merges.
    // Hot path: merges expected buffers element-by-element.
    // ================================================================

    /// <summary>
    /// Per-element MAX of incoming ushort buffer into current ushort buffer.
    /// Used for max/brightest mode when 16-bit colorspace is active.
    /// AVX2: 16 ushorts per iteration, AdvSimd: 8 ushorts per iteration.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static unsafe void BatchMax(ushort* current, ushort* incoming, int count)
    {
        int i = 0;

        if (Avx2.IsSupported)
        {
            // Each 256-bit vector holds 16 ushorts, so the step and bound are in elements, not
            // bytes.
            for (; i <= count - 16; i += 16)
            {
                var curVec = Avx.LoadVector256(current + i);
                var inVec = Avx.LoadVector256(incoming + i);
                var maxVec = Avx2.Max(curVec, inVec);
                Avx.Store(current + i, maxVec);
            }
        }
        else if (AdvSimd.IsSupported)
        {
            // Each 128-bit vector holds 8 ushorts.
            for (; i <= count - 8; i += 8)
            {
                var curVec = AdvSimd.LoadVector128(current + i);
                var inVec = AdvSimd.LoadVector128(incoming + i);
                var maxVec = AdvSimd.Max(curVec, inVec);
                AdvSimd.Store(current + i, maxVec);
            }
        }

        for (; i < count; i++)
        {
            if (incoming[i] > current[i])
                current[i] = incoming[i];
        }
    }

    /// <summary>
    /// Per-element ADD-SATURATE of incoming ushort into accumulator.
    /// Prevents u16 overflow past 65535 via saturation arithmetic.
    /// AVX2: 16 ushorts per iteration, AdvSimd: 8 ushorts per iteration.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static unsafe void BatchAddSaturate(ushort* accumulator, ushort* incoming, int count)
    {
        int i = 0;

        if (Avx2.IsSupported)
        {
            for (; i <= count - 16; i += 16)
            {
                var curVec = Avx.LoadVector256(accumulator + i);
                var inVec = Avx.LoadVector256(incoming + i);
                var sumVec = Avx2.AddSaturate(curVec, inVec);
                Avx.Store(accumulator + i, sumVec);
            }
        }
        else if (AdvSimd.IsSupported)
        {
            for (; i <= count - 8; i += 8)
            {
                var curVec = AdvSimd.LoadVector128(accumulator + i);
                var inVec = AdvSimd.LoadVector128(incoming + i);
                var sumVec = AdvSimd.AddSaturate(curVec, inVec);
                AdvSimd.Store(accumulator + i, sumVec);
            }
        }

        for (; i < count; i++)
        {
            // The sum is formed in int so it cannot wrap. For example, 60000 + 10000 = 70000 is
            // clamped to 65535, matching the saturating vector add.
            int sum = accumulator[i] + incoming[i];
            accumulator[i] = (ushort)(sum > 65535 ? 65535 : sum);
        }
    }

    /// <summary>
    /// Zero out a ushort buffer using SIMD.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static unsafe void BatchZero(ushort* buffer, int count)
    {
        int i = 0;

        if (Avx2.IsSupported)
        {
            var zeroVec = Vector256<ushort>.Zero;
            // Each 256-bit store clears 16 ushorts.
            for (; i <= count - 16; i += 16)
                Avx.Store(buffer + i, zeroVec);
        }
        else if (AdvSimd.IsSupported)
        {
            var zeroVec = Vector128<ushort>.Zero;
            for (; i <= count - 8; i += 8)
                AdvSimd.Store(buffer + i, zeroVec);
        }

        for (; i < count; i++)
            buffer[i] = 0;
    }

    /// <summary>
    /// Sum accumulation: adds ushort source to int accumulator.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static unsafe void BatchAccumulateSum(int* sums, ushort* incoming, int count)
    {
        int i = 0;
        // Each ushort adds at most 65535, so an int sum stays in range for 32768 additions of
        // full-scale values.
        for (; i < count; i++)
            sums[i] += incoming[i];
    }

    /// <summary>
    /// Batch average: divides accumulated sums by counts per LED,
    /// clamped to 65535. Uses a bit shift when the count is a power of 2.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static unsafe void BatchAverage(int* sums, int* counts, ushort* output, int ledCount)
    {
        int i = 0;

        for (; i < ledCount; i++)
        {
            // A count of 0 writes 0 and skips the division.
            int c = counts[i];
            if (c == 0)
                output[i] = 0;
            else if (c == 1)
                output[i] = (ushort)Math.Min(sums[i], 65535);
            else if ((c & (c - 1)) == 0)
            {
                // For example, c = 8 gives shift = 3, and a sum of 400000 >> 3 = 50000.
                int shift = BitOperations.Log2((uint)c);
                output[i] = (ushort)Math.Min(sums[i] >> (shift & 0x1F), 65535);
            }
            else
                output[i] = (ushort)Math.Min(sums[i] / c, 65535);
        }
    }

    /// <summary>
    /// Clamp + pack from int sums to ushort output.
    /// Used in 16-bit average finalization: int sums → ushort output.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static unsafe void BatchClampToUShort(int* sums, ushort* output, int count)
    {
        int i = 0;
        for (; i < count; i++)
        {
            int val = sums[i];
            // Values are clamped to 0..65535 before the cast, so negative sums become 0.
            output[i] = (ushort)(val > 65535 ? 65535 : (val < 0 ? 0 : val));
        }
    }

    /// <summary>
    /// Ushort copy from span to span.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void BatchCopy(ReadOnlySpan<ushort> source, Span<ushort> destination)
    {
        source.CopyTo(destination);
    }
}
