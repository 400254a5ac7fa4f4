namespace RALBENOR.Data.Models.Selection;

/// <summary>
/// Standard selection strategy that mimics current behavior.
/// </summary>
public class SingleSelectionStrategy : ISelectionStrategy
{
    public SelectionMethod Method => SelectionMethod.Standard;

    public string DisplayName => "Single";

    // Single selection strategy never has active state
    public bool HasActiveState => false;

    public IEnumerable<object> OnGroupSelected(object group, IEnumerable<object> currentlySelected, KeyboardModifiers modifierKeys)
    {
        // HasFlag returns true when Command is combined with other keys, so Command+Shift toggles
        // too.
        if (modifierKeys.HasFlag(KeyboardModifiers.Command))
        {
            // Command modifier - toggle group in/out of selection
            var result = currentlySelected.ToList();
            if (result.Contains(group))
                result.Remove(group);
            else
                result.Add(group);
            return result;
        }

        // Standard behavior: single selection
        // If already selected and it's the only selection, deselect
        return currentlySelected.Contains(group) && currentlySelected.Count() == 1 ? [] : [group];
    }


    public void OnDragStarted(object group, IEnumerable<object> currentlySelected)
    {
        // No special drag handling for standard strategy
    }

    public IEnumerable<object> OnDragCompleted(object group, bool wasDroppedOnCanvas, IEnumerable<object> currentlySelected)
    {
        // Standard strategy doesn't change selection on drag completion
        return currentlySelected;
    }

    public IEnumerable<object> OnRectangleSelection(IEnumerable<object> itemsInBounds, IEnumerable<object> currentlySelected, KeyboardModifiers modifierKeys)
    {
        var itemsInBoundsList = itemsInBounds.ToList();

        // Only an exact None replaces; any other combination falls through to the checks below.
        if (modifierKeys == KeyboardModifiers.None)
        {
            // No modifiers - replace selection with rectangle result
            return itemsInBoundsList;
        }

        // Command wins over Shift when both are held, because it is checked first.
        if (modifierKeys.HasFlag(KeyboardModifiers.Command))
        {
            // Command modifier - toggle rectangle items in/out of selection
            var result = currentlySelected.ToList();

            // Each rectangle item flips state once, so an item already selected and inside the
            // rectangle is removed.
            foreach (var item in itemsInBoundsList)
            {
                if (result.Contains(item))
                    result.Remove(item);
                else
                    result.Add(item);
            }

            return result;
        }

        if (modifierKeys.HasFlag(KeyboardModifiers.Shift))
        {
            // Shift modifier - add rectangle items to current selection
            var result = currentlySelected.ToList();

            foreach (var item in itemsInBoundsList)
            {
                // Skips duplicates so the result holds each item once.
                if (!result.Contains(item))
                    result.Add(item);
            }

            return result;
        }

        // Modifiers other than Command or Shift behave like no modifier and replace the selection.
        return itemsInBoundsList;
    }

    public void ResetState()
    {
        // No state to reset for standard strategy
    }

    public string GetStateDescription()
    {
        return "Single selection mode - traditional behavior";
    }
}
