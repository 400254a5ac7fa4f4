/*
 * Oscillation type actions with implicit values: Create 0, Retarget 1, None 2.
 */
namespace RALBENOR.ViewModels
{
    public enum OscillationTypeAction
    {
        Create,

        Retarget,

        None,
    }
}
