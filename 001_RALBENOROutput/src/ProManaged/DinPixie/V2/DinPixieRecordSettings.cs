/*
 * Holds the start universe, channel count, trigger and frame rate of a recording. From these it
 * derives the universe count, the bytes per scene and how long a recording fits in the maximum
 * show length.
 */
using RALBENOR.Output.ProManaged.StandaloneShow;

namespace RALBENOR.Output.ProManaged.DinPixie.V2;

public sealed record DinPixieRecordSettings(ushort StartUniverse, int Channels, DinPixieRecordTrigger Trigger, int FramesPerSecond = DinPixieRecordSettings.DefaultFramesPerSecond) {
    public const int DefaultFramesPerSecond = 44;
    public static IReadOnlyList<int> FrameRates { get; } = [DeviceSensorCommandType.PulseChannelInterval, DeviceLinkCommandType.ProbeRetryDelay, DeviceRecord.MaximumOutputFrames];
    public const int ChannelsPerUniverse = 512;
    public const int MaxChannels = 2048;

    /// <summary>
    /// Rounds up, so 1100 channels need 3 universes.
    /// </summary>
    public int Universes => (Channels + ChannelsPerUniverse - 1) / ChannelsPerUniverse;

    public int FrameChannels => Math.Min(Channels, ChannelsPerUniverse);

    /// <summary>
    /// Channels in universe k, clamped to 0..512; with 1100 channels, k=2 gives 76 and k=3 gives 0.
    /// </summary>
    public int ChannelsIn(int k) => Math.Clamp(Channels - k * ChannelsPerUniverse, 0, ChannelsPerUniverse);

    public int SceneBytes => DinPixieShowCodec.SceneSize((ushort)(FrameChannels + 1), Universes);

    public TimeSpan MaxLength => TimeSpan.FromSeconds((double)SamplesThatFit(DinPixieShowWriteController.MaximumLength) / FramesPerSecond);

    public TimeSpan TimeLeft(DinPixieRecordProgress progress) {
        ArgumentNullException.ThrowIfNull(progress);
        // Uses the measured rate once there are at least two scenes and a positive duration, so 45
        // scenes over 1000 ms give 44 fps.
        double frameRate = progress.Scenes >= 2 && progress.DurationMs > 0
            ? (progress.Scenes - 1) * 1000d / progress.DurationMs
            : FramesPerSecond;
        return TimeSpan.FromSeconds(SamplesThatFit(progress.CapacityBytes - progress.Bytes) / frameRate);
    }

    /// <summary>
    /// Negative free space counts as zero scenes, and a partial scene is dropped.
    /// </summary>
    private long SamplesThatFit(long bytes) => Math.Max(0L, bytes) / SceneBytes;
}
