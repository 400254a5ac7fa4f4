namespace RALBENOR.Data.Models.State;

/// <summary>
/// Selects whether automation messages are delivered to the last manually pinned device
/// or follow the currently active device.
/// </summary>
public enum RoutingMode
{
    /// <summary>Route to the last manually pinned device (Route Control dropdown).</summary>
    Pinned,

    /// <summary>Follow the device that sits in the dashboard as the active/established frame.</summary>
    FollowActive,

    /// <summary>Follows the active canvas; the same as <see cref="FollowActive"/>.</summary>
    Active = FollowActive,

    /// <summary>Stays on the selected canvas; the same as <see cref="Pinned"/>.</summary>
    Selected = Pinned,
}
