/*
 * Position description that holds only a move type, set once at creation through its init-only
 * property.
 */
using RALBENOR.Data.Models.State.LedMapping;
using System.Diagnostics.CodeAnalysis;

using RALBENOR.Models.Enums;

namespace RALBENOR.Models.LedMapping;

[SuppressMessage("MultipleNamespaces", "SA1403:File may only contain a single namespace", Justification = "This is fine")]
public sealed record class RelativeMovePositionDescription : IPositionDescription
{
    public MoveType Move
    {
        get;
        init;
    }
}
