namespace RALBENOR.Midi;

/// <summary>
/// A record structure to hold the identifier and name of a midi input device.
/// </summary>
public sealed record class MidiPortItem
{
    /// <summary>
    /// Gets the unique identifier for a midi input device.
    /// </summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>
    /// Gets the user-friendly display name for a midi input device.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <inheritdoc/>
    public override string ToString() => Id + " - " + Name;
}
