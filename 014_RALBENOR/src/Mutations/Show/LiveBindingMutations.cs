using RALBENOR.Data.Enums;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Sets (or upserts) one live-automation binding for a fader. Performance scope.
///
/// Declares no touches: a binding is side state, not a value of a cue.
/// </summary>
/// <param name="FaderId">The animatable fader target.</param>
/// <param name="Entry">The desired live source.</param>
public sealed record SetLiveBind(Guid FaderId, LiveBindEntry Entry) : IPerformanceShowMutation
{
    /// <inheritdoc />
    public string Description => "Set live automation bind";

    /// <inheritdoc />
    public IEnumerable<AttributeKey> Touches => [];

    /// <inheritdoc />
    /// <returns>The result of Apply.</returns>
    public ShowState Apply(ShowState s) =>

        // A binding that would drive the fader is refused while another source blocks it.
        CanDrive(this.Entry) && SingleAutomationSource.BlockingSource(s, this.FaderId, this.Entry.Kind) is not null
            ? s
            : s.WithLiveAutomation(s.LiveAutomation.WithBind(this.FaderId, this.Entry));

    /// <summary>Whether an entry carries a payload able to drive a fader.</summary>
    /// <param name="entry">The live source to check.</param>
    /// <returns><see langword="true"/> if the entry is set and its payload for its kind is usable.</returns>
    private static bool CanDrive(LiveBindEntry entry) =>
        !entry.IsCleared && entry.Kind switch
        {
            LiveAutomationKind.Midi => entry.Midi is not null,
            LiveAutomationKind.Vst => entry.VstId != 0,
            LiveAutomationKind.Audio => entry.Audio is { SoundLevel: > 0 },
            _ => false,
        };
}

/// <summary>
/// Clears one live-automation binding kind for a fader. Performance scope: deleting a binding never touches a
/// cue's value.
/// </summary>
/// <param name="FaderId">The animatable fader target.</param>
/// <param name="Kind">The source kind to remove.</param>
public sealed record ClearLiveBind(Guid FaderId, LiveAutomationKind Kind) : IPerformanceShowMutation
{
    /// <inheritdoc />
    public string Description => "Clear live automation bind";

    /// <inheritdoc />
    public IEnumerable<AttributeKey> Touches => [];

    /// <inheritdoc />
    /// <returns>The result of Apply.</returns>
    public ShowState Apply(ShowState s) =>
        s.WithLiveAutomation(s.LiveAutomation.WithBindCleared(this.FaderId, this.Kind));
}
