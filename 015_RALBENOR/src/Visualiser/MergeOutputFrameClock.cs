using RALBENOR.Merge;
using RALBENOR.Output.Network;

namespace RALBENOR.Visualiser;

/// <summary>
/// The merge engine's frame count, as the clock the visualiser anchors its timeline on.
/// </summary>
public sealed class MergeOutputFrameClock(IMergeService merge, INetworkUniverseBackgroundSenderFactory senders)
    : IOutputFrameClock
{
    /// <summary>
    /// The clock counts as advancing only while senders are sending and the merge is running, live
    /// and publishing; otherwise the frame number is held rather than moving.
    /// </summary>
    public bool IsAdvancing => senders.IsSending
        && merge.IsRunning && merge.State == MergeState.Live && !merge.IsPublishPaused;
    public int Frame => merge.FrameNumber;
}
