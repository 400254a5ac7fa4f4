/*
 * Toggle kinds with explicit values 0 to 2; IsLocked is the default.
 */
namespace RALBENOR.ViewModels
{
    public enum ToggleInstance
    {
        IsLocked = 0,
        Invert = 1,
        Loop = 2,
    }
}
