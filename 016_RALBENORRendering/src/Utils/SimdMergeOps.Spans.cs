namespace RALBENOR.Rendering.Utils;

/// <summary>Span forms of the pointer operations, as the LED merge calls them.</summary>
public static partial class SimdMergeOps
{
    public static unsafe void BatchZero(Span<ushort> buffer)
    {
        fixed (ushort* p = buffer)
            BatchZero(p, buffer.Length);
    }

    public static unsafe void BatchZero(Span<int> buffer)
    {
        fixed (int* p = buffer)
            BatchZero(p, buffer.Length);
    }

    /// <summary>Averages over the LEDs of <paramref name="output"/>; the inputs must be as long.</summary>
    public static unsafe void BatchAverage(ReadOnlySpan<int> sums, ReadOnlySpan<int> counts, Span<ushort> output)
    {
        if (sums.Length < output.Length || counts.Length < output.Length)
            throw new ArgumentException("Sums and counts must cover the output.");
        fixed (int* s = sums)
        fixed (int* c = counts)
        fixed (ushort* o = output)
            BatchAverage(s, c, o, output.Length);
    }

    /// <summary>Clamps the sums into <paramref name="output"/>; the sums must be as long.</summary>
    public static unsafe void BatchClampToUShort(ReadOnlySpan<int> sums, Span<ushort> output)
    {
        if (sums.Length < output.Length)
            throw new ArgumentException("Sums must cover the output.");
        fixed (int* s = sums)
        fixed (ushort* o = output)
            BatchClampToUShort(s, o, output.Length);
    }
}
