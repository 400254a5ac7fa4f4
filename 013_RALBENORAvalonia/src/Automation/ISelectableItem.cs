namespace RALBENOR.Avalonia.Automation;

/// <summary>
/// An item with a selection state that observers can test.
/// </summary>
public interface ISelectableItem
{
    /// <summary>
    /// Can the item be selected?
    /// </summary>
    bool IsSelectable { get; }

    /// <summary>
    /// Is the item selected?
    /// </summary>
    bool IsSelected { get; }

    /// <summary>
    /// Switches the item to selected on, if affordance allows it.
    /// </summary>
    void Select();
}
