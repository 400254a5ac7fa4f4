using RALBENOR.Data.Enums;
using RALBENOR.Data.Services;
using RALBENOR.Mutations;

namespace RALBENOR.Data.Models.State;

/// <summary>
/// Whether a fader may take a new live mapping, and if not why: the programmer holds a live change
/// on it, or another automation source (<see cref="OtherKind"/>) already drives it.
/// </summary>
public sealed record MapBlock(MapBlockCause Cause, LiveAutomationKind? OtherKind = null)
{
    public static MapBlock None { get; } = new(MapBlockCause.None);

    public bool IsBlocked => Cause != MapBlockCause.None;

    /// <summary>
    /// The block of a fader from its two causes; a live change wins over another mapping.
    /// </summary>
    public static MapBlock From(bool hasLiveChange, LiveAutomationKind? otherMap)
    {
        if (hasLiveChange)
        {
            return new MapBlock(MapBlockCause.LiveChange);
        }

        return otherMap is { } kind ? new MapBlock(MapBlockCause.OtherMapping, kind) : None;
    }

    /// <summary>
    /// The readable reason of the block (null when clear); a program name picks the named text.
    /// </summary>
    public string? Describe(Func<string, string> localize, string? programName) => Cause switch
    {
        MapBlockCause.None => null,
        MapBlockCause.LiveChange when programName is null => localize(ConstStrings.Fader_MapBlockedLiveChange),
        MapBlockCause.LiveChange => string.Format(localize(ConstStrings.Fader_MapBlockedLiveChangeNamed), programName),
        _ when programName is null => string.Format(localize(ConstStrings.Fader_MapBlocked), OtherKind),
        _ => string.Format(localize(ConstStrings.Fader_MapBlockedNamed), programName, OtherKind),
    };

    /// <summary>
    /// True when the programmer holds a value on the fader's channel.
    /// </summary>
    public static bool HasLiveChange(IProgrammerState? programmer, Guid faderId) =>
        programmer is not null && programmer.IsInProgrammerState(new ChannelTarget(faderId));

    /// <summary>
    /// The block of one fader of the show for a mapping of the given kind.
    /// </summary>
    public static MapBlock For(ShowState show, IProgrammerState? programmer, Guid faderId, LiveAutomationKind adding) =>
        From(HasLiveChange(programmer, faderId), SingleAutomationSource.BlockingSource(show, faderId, adding));
}
