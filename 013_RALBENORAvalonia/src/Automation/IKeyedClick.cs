using Avalonia;
using Avalonia.Input;

namespace RALBENOR.Avalonia.Automation;

/// <summary>
/// Something that can be clicked with key modifiers held down.
/// </summary>
public interface IKeyedClick
{
    /// <summary>
    /// The point to click.
    /// </summary>
    Point ClickPoint { get; }

    /// <summary>
    /// Left-clicks with the given modifiers held down.
    /// </summary>
    void ClickFromUser(KeyModifiers modifiers);
}
