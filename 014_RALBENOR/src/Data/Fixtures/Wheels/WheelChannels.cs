using RALBENOR.Data.Fixtures;

namespace RALBENOR.Data.Fixtures.Wheels;

/// <summary>
/// A pair of channels activating the same wheel: wheel selection and rotation.
/// </summary>
/// <typeparam name="T">The channel type stored in each slot.</typeparam>
/// <param name="Wheel">The channel that selects a wheel position.</param>
/// <param name="Rotation">The channel that spins the wheel.</param>
public readonly record struct WheelChannels<T>(
    T Wheel,
    T Rotation)
    where T : class;

/// <summary>
/// A typed view of a wheel-related channel shared between editor scans and generator input.
/// </summary>
/// <param name="Type">The mapped <see cref="ChannelType"/>.</param>
/// <param name="Is16BitFine">Whether this channel is a fine counterpart of a 16-bit coarse channel.</param>
/// <param name="Name">A display name suitable for wheel naming and ordering.</param>
public readonly record struct WheelChannel(
    ChannelType Type,
    bool Is16BitFine,
    string Name)
{
    /// <summary>
    /// Normalises a scanned editor channel or a raw <see cref="ChannelType"/> into the shared form.
    /// </summary>
    /// <param name="library">The scanned editor channel (preferred over <paramref name="type"/>/<paramref name="name"/>).</param>
    /// <param name="type">Raw channel type fallback when no library entry is available.</param>
    /// <param name="name">Raw display name fallback.</param>
    /// <returns>The normalised wheel channel shape.</returns>
    public static WheelChannel Of(ChannelMetadata? library, ChannelType type, string name)
    {
        // Each field falls back on its own, so a library entry with a missing name still keeps its
        // type and fine flag.
        var channelType = library?.ChannelType ?? type;
        var is16BitFine = library?.Is16BitFine ?? false;
        // Both a null and an empty library name fall back to the raw name, which keeps names that
        // are used for wheel naming and ordering from being blank.
        var channelName = library?.Name;

        return new(
            channelType,
            is16BitFine,
            channelName is { Length: > 0 } ? channelName : name);
    }
}
