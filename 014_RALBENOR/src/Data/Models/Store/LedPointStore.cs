/*
 * Storage form of one LED point: relative center coordinates, a channel offset, lock, visibility
 * and mapped flags, and the ids of linked faders. FaderIds is copied to a new array on save and to
 * a new immutable list wrapped by WithValueSemantics on load. Store and state therefore never hold
 * the same collection object.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using RALBENOR.Data.Models.State;
using RALBENOR.Utils;

namespace RALBENOR.Data.Models.Store;

public sealed class LedPointStore
{
    public double HorizontalRelativeCenter { get; set; }
    public double VerticalRelativeCenter { get; set; }
    public ushort ChannelOffset { get; set; }
    /// <summary>
    /// Defaults to an empty array, so ToState still works when no ids were stored.
    /// </summary>
    public Guid[] FaderIds { get; set; } = Array.Empty<Guid>();
    public bool IsLocked { get; set; }
    public bool IsVisible { get; set; }
    public bool IsMapped { get; set; }

    public static LedPointStore FromState(LedPointState state) =>
        new()
        {
            HorizontalRelativeCenter = state.HorizontalRelativeCenter,
            VerticalRelativeCenter = state.VerticalRelativeCenter,
            ChannelOffset = state.ChannelOffset,
            FaderIds = state.FaderIds.ToArray(),
            IsLocked = state.IsLocked,
            IsVisible = state.IsVisible,
            IsMapped = state.IsMapped
        };


    public LedPointState ToState() => new()
    {
        HorizontalRelativeCenter = HorizontalRelativeCenter,
        VerticalRelativeCenter = VerticalRelativeCenter,
        ChannelOffset = ChannelOffset,
        FaderIds = FaderIds.ToImmutableList().WithValueSemantics(),
        IsLocked = IsLocked,
        IsVisible = IsVisible,
        IsMapped = IsMapped
    };
}
