namespace RALBENOR.Data.Models.Selection;

/// <summary>
/// Sticky selection strategy that maintains selection over drags and toggles on clicks.
/// Drag behavior: retains selection (same as current behavior).
/// Group tap: toggle item in/out of selected list.
/// </summary>
public class StickySelectionStrategy : ISelectionStrategy
{
    public SelectionMethod Method => SelectionMethod.StickyAction;

    public string DisplayName => "Sticky";

    // Sticky strategy uses toggle behavior, no active state needed
    public bool HasActiveState => false;

    /// <summary>
    /// Modifiers are ignored: a click always toggles, so unlike the single strategy a click never
    /// clears other selected items.
    /// </summary>
    public IEnumerable<object> OnGroupSelected(object group, IEnumerable<object> currentlySelected, KeyboardModifiers modifierKeys)
    {
        // Sticky behavior - toggle selection (always use sticky mode, ignore modifiers)
        var result = currentlySelected.ToList();
        
        if (result.Contains(group))
        {
            // List.Remove takes out only the first occurrence if the incoming sequence held
            // duplicates.
            result.Remove(group);
        }
        else
        {
            result.Add(group);
        }
        
        return result;
    }
    

    public void OnDragStarted(object group, IEnumerable<object> currentlySelected)
    {
        // In sticky mode, drag doesn't affect selection
        // Selection is retained during drag
    }

    public IEnumerable<object> OnDragCompleted(object group, bool wasDroppedOnCanvas, IEnumerable<object> currentlySelected)
    {
        // No state changes needed for sticky mode
        return currentlySelected;
    }

    /// <summary>
    /// Rectangle selection only adds in this mode; nothing is ever deselected by a rectangle.
    /// </summary>
    public IEnumerable<object> OnRectangleSelection(IEnumerable<object> itemsInBounds, IEnumerable<object> currentlySelected, KeyboardModifiers modifierKeys)
    {
        // Copies the input so the caller's sequence is never modified.
        var result = currentlySelected.ToList();
        var itemsInBoundsList = itemsInBounds.ToList();

        // Always use sticky behavior - ignore modifier keys
        // Add rectangle items to current selection
        foreach (var item in itemsInBoundsList)
        {
            if (!result.Contains(item))
                result.Add(item);
        }

        return result;
    }

    public void ResetState()
    {
        // No state to reset for sticky mode
    }

    public string GetStateDescription()
    {
        return "Sticky mode - click to toggle selection";
    }
}
