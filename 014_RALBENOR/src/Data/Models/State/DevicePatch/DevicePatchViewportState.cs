/*
 * Zoom factor and pan offsets for the patch view, starting at 1.0 zoom with no pan.
 */
#nullable enable
using RALBENOR.Merge;

namespace RALBENOR.Data.Models.State.DevicePatch;

[RecordAutoEqualityComparer]
public sealed record DevicePatchViewportState
{
    public double Zoom { get; init; } = 1.0;

    public double PanX { get; init; }

    public double PanY { get; init; }
}
