namespace RALBENOR.Data.Models.State;

/// <summary>
/// A fader a mapping request skipped, and the block that refused it.
/// </summary>
public sealed record RefusedMap(Guid FaderId, MapBlock Block);
