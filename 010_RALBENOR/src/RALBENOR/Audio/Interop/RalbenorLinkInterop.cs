using System.Runtime.InteropServices;

namespace RALBENOR.Audio.Interop;

/// <summary>
/// P/Invoke declarations for the Ableton Link C wrapper. Lives in the RALBENOR.Audio assembly
/// next to <see cref="RalbenorAudioInterop"/>.
/// </summary>
public static partial class RalbenorLinkInterop
{
    private const string LibName = "RalbenorLink";

    /// <summary>
    /// Channel ids are exchanged with native code as raw 8-byte buffers; RalbenorLinkChannelId depends
    /// on this size for its stored form.
    /// </summary>
    public const int ChannelIdBytes = 8;

    /// <summary>
    /// Intended capacity for the peer and channel name buffers passed to ralbenor_link_channel_at.
    /// </summary>
    public const int NameMax = 128;

    /// <summary>
    /// Sequential layout must match the native struct field for field, so fields must not be
    /// reordered or retyped.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RalbenorLinkClockSample
    {
        public double Bpm;
        public double Phase;
        public double Beat;
        public ulong NumPeers;
    }

    [LibraryImport(LibName, EntryPoint = "ralbenor_link_create")]
    public static partial nint ralbenor_link_create(double initialBpm);

    [LibraryImport(LibName, EntryPoint = "ralbenor_link_destroy")]
    public static partial void ralbenor_link_destroy(nint link);

    [LibraryImport(LibName, EntryPoint = "ralbenor_link_num_peers")]
    public static partial ulong ralbenor_link_num_peers(nint link);

    [LibraryImport(LibName, EntryPoint = "ralbenor_link_refresh_channels")]
    public static partial int ralbenor_link_refresh_channels(nint link);

    /// <summary>
    /// U1 marshals the bool as a single byte to match the native bool size.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "ralbenor_link_enable")]
    public static partial void ralbenor_link_enable(
        nint link,
        [MarshalAs(UnmanagedType.U1)] bool enable);

    [LibraryImport(LibName, EntryPoint = "ralbenor_link_is_enabled")]
    [return: MarshalAs(UnmanagedType.U1)]
    public static partial bool ralbenor_link_is_enabled(nint link);

    /// <summary>
    /// Samples the tempo header and session peer count.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "ralbenor_link_clock_sample")]
    [return: MarshalAs(UnmanagedType.U1)]
    public static partial bool ralbenor_link_clock_sample(
        nint link,
        double quantum,
        out RalbenorLinkClockSample sample);

    /// <summary>
    /// Call ralbenor_link_refresh_channels first; index then addresses that refreshed list, and false
    /// means no channel at that index.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "ralbenor_link_channel_at")]
    [return: MarshalAs(UnmanagedType.U1)]
    public static partial bool ralbenor_link_channel_at(
        nint link,
        int index,
        [Out] byte[] idOut,
        [Out] byte[] peerNameOut,
        int peerNameCap,
        [Out] byte[] channelNameOut,
        int channelNameCap);

    /// <summary>
    /// Opens the pull stream source for a discovered peer's audio channel.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "ralbenor_link_audio_open")]
    public static partial nint ralbenor_link_audio_open(
        nint link,
        [In] byte[] channelId,
        uint ringCapacityFrames);

    /// <summary>
    /// Read the stream's rate and channel count before sizing read buffers; buffer length must be
    /// at least maxFrames times the channel count.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "ralbenor_link_audio_sample_rate")]
    public static partial uint ralbenor_link_audio_sample_rate(nint stream);

    [LibraryImport(LibName, EntryPoint = "ralbenor_link_audio_num_channels")]
    public static partial uint ralbenor_link_audio_num_channels(nint stream);

    /// <summary>
    /// Pull read: writes into <paramref name="buffer"/> up to <paramref name="maxFrames"/>
    /// frames; returns frames written.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "ralbenor_link_audio_read")]
    public static partial int ralbenor_link_audio_read(
        nint stream,
        [Out] float[] buffer,
        int maxFrames);

    /// <summary>Cumulative count of frames dropped because the stream ring overflowed.</summary>
    [LibraryImport(LibName, EntryPoint = "ralbenor_link_audio_dropped_frames")]
    public static partial ulong ralbenor_link_audio_dropped_frames(nint stream);

    [LibraryImport(LibName, EntryPoint = "ralbenor_link_audio_close")]
    public static partial void ralbenor_link_audio_close(nint stream);
}
