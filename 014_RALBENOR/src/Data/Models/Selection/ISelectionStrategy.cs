using System.Collections.Generic;
using RALBENOR.Data.Models.Interfaces;

namespace RALBENOR.Data.Models.Selection
{
    /// <summary>
    /// One selection behaviour; each returns the new selection instead of changing the current one,
    /// so the manager can swap strategies at any time.
    /// </summary>
    public interface ISelectionStrategy
    {
        /// <summary>
        /// Gets the selection method this strategy implements.
        /// </summary>
        SelectionMethod Method { get; }

        /// <summary>
        /// Gets a human-readable name for this strategy.
        /// </summary>
        string DisplayName { get; }

        /// <summary>
        /// Handles a group selection (single click).
        /// </summary>
        /// <param name="group">The group that was clicked.</param>
        /// <param name="currentlySelected">The currently selected items.</param>
        /// <param name="modifierKeys">The modifier keys pressed during selection.</param>
        /// <returns>The new selection based on this strategy's behavior.</returns>
        IEnumerable<object> OnGroupSelected(object group, IEnumerable<object> currentlySelected, KeyboardModifiers modifierKeys);

        /// <summary>
        /// Handles the start of a drag operation.
        /// </summary>
        /// <param name="group">The group being dragged.</param>
        /// <param name="currentlySelected">The currently selected items.</param>
        void OnDragStarted(object group, IEnumerable<object> currentlySelected);

        /// <summary>
        /// Handles the completion of a drag operation.
        /// </summary>
        /// <param name="group">The group that was dragged.</param>
        /// <param name="wasDroppedOnCanvas">Whether the drag ended on the canvas.</param>
        /// <param name="currentlySelected">The currently selected items.</param>
        /// <returns>The new selection after the drag.</returns>
        IEnumerable<object> OnDragCompleted(object group, bool wasDroppedOnCanvas, IEnumerable<object> currentlySelected);

        /// <summary>
        /// Gets a value indicating whether this strategy has temporary state that should be displayed in the UI.
        /// </summary>
        bool HasActiveState { get; }

        /// <summary>
        /// Handles rectangle selection (drag to select multiple items).
        /// </summary>
        /// <param name="itemsInBounds">Items found within the rectangle.</param>
        /// <param name="currentlySelected">Previously selected items.</param>
        /// <param name="modifierKeys">Modifier keys held during selection.</param>
        /// <returns>The new selection.</returns>
        IEnumerable<object> OnRectangleSelection(IEnumerable<object> itemsInBounds, IEnumerable<object> currentlySelected, KeyboardModifiers modifierKeys);

        /// <summary>
        /// Resets any resumable selection state.
        /// </summary>
        void ResetState();

        /// <summary>
        /// Gets a human-readable description of the strategy's current internal state.
        /// </summary>
        string GetStateDescription();
    }
}
