using RALBENOR.Data.Enums;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// One fader write, the atom of a fader edit: an <see cref="AttributeKey"/>,
/// the channel it was written to and the write set.
/// A fader edit is a set of these, and the set is what
/// <see cref="FaderWriteSet"/> compares.
/// </summary>
public sealed record FaderWrite(AttributeKey Key, Guid ChannelId, int WriteSet)
{
    /// <summary>The whole-record write mode — every band of the record.</summary>
    public const int WholeRecord = -1;

    /// <summary>
    /// A fader edit's write for one attribute key, or <c>null</c> when there
    /// is no key.
    /// </summary>
    public static FaderWrite? For(AttributeKey? key, Guid channelId, int writeSet) =>
        key is { } k ? new FaderWrite(k, channelId, writeSet) : null;

    /// <summary>
    /// A virtual dimmer move of the given fixture.
    /// </summary>
    public static FaderWrite VirtualDimmer(Guid fixtureId) =>
        new FaderWrite(new AttributeKey(fixtureId, AttributeKind.VirtualDimmer), Guid.Empty, 1);
}
