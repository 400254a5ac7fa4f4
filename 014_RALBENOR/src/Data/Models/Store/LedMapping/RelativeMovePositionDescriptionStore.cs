/*
 * Records a single MoveType choice, exposed through a property named Move rather than after its
 * field.
 */
using RALBENOR.Models.Enums;

namespace RALBENOR.Data.Models.Store.LedMapping;

public sealed class RelativeMovePositionDescriptionStore : PositionDescriptionStore
{
    private MoveType moveType;

    public MoveType Move 
    {
        get => moveType;
        set => moveType = value;
    }
}
