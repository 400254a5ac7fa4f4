/*
 * Mutable per-pixel value holding a 2D position, RGB color, state flags, and the owning fixture id
 * with its channel offset.
 */
namespace RALBENOR.Data.Models.LedMapping;

public struct LedPixelData
{
    public float X;
    public float Y;
    public byte R;
    public byte G;
    public byte B;
    public LedPixelFlags Flags;
    public Guid FixtureId;
    public ushort ChannelOffset;

    /// <summary>
    /// Each Is* property reports whether Flags shares any bit with one flag value.
    /// </summary>
    public readonly bool IsVisible => (Flags & LedPixelFlags.Visible) != 0;
    public readonly bool IsSelected => (Flags & LedPixelFlags.Selected) != 0;
    public readonly bool IsLocked => (Flags & LedPixelFlags.Locked) != 0;
    public readonly bool IsHover => (Flags & LedPixelFlags.Hover) != 0;
    public readonly bool IsMapped => (Flags & LedPixelFlags.Mapped) != 0;
}
