/*
 * Immutable init-only record pairing a ProgramChangeType with a short value, compared by value.
 */
namespace RALBENOR.Data;

/// <summary>
/// Represents a program change event containing a type and a value.
/// </summary>
public record ProgramChange
{
    public ProgramChangeType ProgramChangeType { get; init; }

    public short Value { get; init; }
}
