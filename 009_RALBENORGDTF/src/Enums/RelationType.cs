namespace RALBENOR.GDTF.Enums;

/// <summary>
/// Type of a GDTF DMX-mode relation.
/// </summary>
public enum RelationType
{
    Multiply,
    Override
}
