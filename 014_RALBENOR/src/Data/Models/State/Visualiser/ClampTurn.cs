/*
 * Clamp orientation relative to the truss: with it (0) or reversed (1).
 */
namespace RALBENOR.Data.Models.State.Visualiser;

public enum ClampTurn
{
    WithTheTruss = 0,
    Reversed = 1,
}
