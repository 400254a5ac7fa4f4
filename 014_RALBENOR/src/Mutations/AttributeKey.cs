using RALBENOR.Data.Enums;

namespace RALBENOR.Mutations;

/// <summary>
/// Identifies one attribute of one fixture that a change affects.
/// </summary>
public readonly record struct AttributeKey(Guid FixtureId, AttributeKind Kind)
{
    /// <summary>
    /// The one key a change that reports no attribute is held against.
    /// </summary>
    public static AttributeKey Unitemized { get; } = new(System.Guid.Empty, AttributeKind.Other);
}
