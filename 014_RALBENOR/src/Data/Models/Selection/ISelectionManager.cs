using System.Collections.Generic;
using RALBENOR.Data.Models.Interfaces;
using ReactiveUI;

namespace RALBENOR.Data.Models.Selection
{
    /// <summary>
    /// Central manager for selection handling using a Strategy pattern.
    /// Allows switching between different selection behaviors at runtime.
    /// </summary>
    public interface ISelectionManager : IReactiveObject
    {
        /// <summary>
        /// Gets or sets the current selection method. Setting this property changes the active strategy.
        /// </summary>
        SelectionMethod CurrentMethod { get; set; }

        /// <summary>
        /// Gets the currently active selection strategy.
        /// </summary>
        ISelectionStrategy CurrentStrategy { get; }

        /// <summary>
        /// Gets all available selection strategies.
        /// </summary>
        IEnumerable<ISelectionStrategy> AvailableStrategies { get; }

        /// <summary>
        /// Gets whether the current strategy has temporary state that should be displayed in the UI.
        /// </summary>
        bool HasActiveState { get; }

        /// <summary>
        /// Gets a human-readable description of the current state.
        /// </summary>
        string StateDescription { get; }

        /// <summary>
        /// Handles a group selection (single click) using the current strategy.
        /// </summary>
        /// <param name="group">The group that was clicked.</param>
        /// <param name="currentlySelected">The currently selected items.</param>
        /// <param name="modifierKeys">Modifier key states.</param>
        /// <returns>The new selection.</returns>
        IEnumerable<object> HandleGroupSelection(object group, IEnumerable<object> currentlySelected, KeyboardModifiers modifierKeys = KeyboardModifiers.None);

        /// <summary>
        /// Handles the start of a drag operation using the current strategy.
        /// </summary>
        /// <param name="group">The group being dragged.</param>
        /// <param name="currentlySelected">The currently selected items.</param>
        void HandleDragStarted(object group, IEnumerable<object>? currentlySelected);

        /// <summary>
        /// Handles the completion of a drag operation using the current strategy.
        /// </summary>
        /// <param name="group">The group that was dragged.</param>
        /// <param name="wasDroppedOnCanvas">Whether the drag ended on the canvas.</param>
        /// <param name="currentlySelected">The currently selected items.</param>
        /// <returns>The new selection.</returns>
        IEnumerable<object> HandleDragCompleted(object group, bool wasDroppedOnCanvas, IEnumerable<object>? currentlySelected);

        /// <summary>
        /// Handles rectangle selection using the current strategy.
        /// </summary>
        /// <param name="itemsInBounds">Items found within the rectangle.</param>
        /// <param name="currentlySelected">Previously selected items.</param>
        /// <param name="modifierKeys">Modifier key states.</param>
        /// <returns>The new selection.</returns>
        IEnumerable<object> HandleRectangleSelection(IEnumerable<object> itemsInBounds, IEnumerable<object> currentlySelected, KeyboardModifiers modifierKeys = KeyboardModifiers.None);

        /// <summary>
        /// Resets the current strategy's temporary state.
        /// </summary>
        void ResetState();

        /// <summary>
        /// Changes the selection method and creates the corresponding strategy.
        /// </summary>
        /// <param name="method">The new selection method.</param>
        void ChangeMethod(SelectionMethod method);
    }
}
