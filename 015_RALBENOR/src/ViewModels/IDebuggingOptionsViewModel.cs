/*
 * Turns on debug options based on a count of D-key presses.
 */
namespace RALBENOR.ViewModels;

public interface IDebuggingOptionsViewModel
{
    void ActivateDebugOptions(uint countOfDKeyPresses);
}
