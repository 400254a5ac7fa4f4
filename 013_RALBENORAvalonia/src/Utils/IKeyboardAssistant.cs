using RALBENOR.Utils;

namespace RALBENOR.Avalonia.Utils;

/// <summary>
/// All three RALBENOR apps have keyboards, only usage is different.
/// </summary>
public interface IKeyboardAssistant : IKeyboardProvider
{
	/// <summary>
	/// Sets the state of the Shift key pressed or released.
	/// </summary>
	/// <param name="pressed">True if the Shift key is pressed, False otherwise.</param>
	void SetShiftKeyPressed(bool pressed);
	
	/// <summary>
	/// Sets the state of the Command key pressed or released.
	/// </summary>
	/// <param name="pressed">True if the Command key is pressed, False otherwise.</param>
	void SetCommandKeyPressed(bool pressed);
	
	/// <summary>
	/// Sets the state of the Alt key pressed or released.
	/// </summary>
	/// <param name="pressed">True if the Alt key is pressed, False otherwise.</param>
	void SetAltKeyPressed(bool pressed);
	
	/// <summary>
	/// Resets all key modifiers to their default state (not pressed).
	/// </summary>
	void ResetAllModifiers();
}
