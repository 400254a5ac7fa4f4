using System.Text.Json.Serialization;
using RALBENOR.Data.Models;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// One fader allocation attached to a restored fixture: the software channel
/// that owns it, the fixture it drives, the program data, the backing
/// <see cref="FaderState"/>, and an optional <see cref="AttributeKey"/>.
/// </summary>
public sealed record RestoredFader(
    Guid ChannelId,
    Guid FixtureId,
    FaderProgramData Data,
    FaderState State,
    AttributeKey? Key);
