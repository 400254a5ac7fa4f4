namespace RALBENOR.Data.Models.State.LedMapping;

/// <inheritdoc />
public sealed record RelativeMovePositionDescription : IPositionDescription
{
    /// <inheritdoc />
    public RALBENOR.Data.Enums.MoveType Move { get; init; }
}
