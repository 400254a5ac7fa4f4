namespace RALBENOR.Data.Models.State.LedMapping;

/// <inheritdoc />
public sealed record RelativeMovePositionDescription : IPositionDescription
{
    /// <inheritdoc />
    public RALBENOR.Models.Enums.MoveType Move { get; init; }
}
