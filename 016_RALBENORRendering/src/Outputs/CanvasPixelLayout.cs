using RALBENOR.Data.Models.LedMapping;

namespace RALBENOR.Rendering.Outputs;

/// <summary>
/// Canvas-specific immutable LED pixel layout. A new snapshot replaces the
/// previous one atomically, so LED sampling can keep using the old layout until
/// the new normalized LedPixelData[] data is published.
/// </summary>
public sealed class CanvasPixelLayout
{
    /// <summary>
    /// Starts as an empty store, so Current is never null before the first publish.
    /// </summary>
    private LedPixelStore _current = new();

    public LedPixelStore Current => Volatile.Read(ref _current);

    /// <summary>
    /// Copies normalized LED data into an immutable snapshot and publishes it.
    /// </summary>
    internal void ReplacePixels(LedPixelStore normalizedPixels)
    {
        ArgumentNullException.ThrowIfNull(normalizedPixels);
        int count = normalizedPixels.Count;
        var snapshot = new LedPixelStore
        {
            Pixels = new LedPixelData[count],
            Count = count,
        };
        // The copy detaches the snapshot from the caller's buffer, which may be refilled
        // afterwards; only the first count entries are copied.
        Array.Copy(normalizedPixels.Pixels, snapshot.Pixels, count);
        // Published only after the copy completes, so a reader sees either the old snapshot or the
        // fully built new one.
        Volatile.Write(ref _current, snapshot);
    }
}
