/*
 * Two ways a fader move can be applied: proportional or linear.
 */
namespace RALBENOR.Data.Faders
{
    public enum FaderMoveMode
    {
        Proportional,
        Linear
    }
}
