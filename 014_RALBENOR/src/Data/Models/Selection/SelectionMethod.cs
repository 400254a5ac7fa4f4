using System.ComponentModel;

namespace RALBENOR.Data.Models.Selection
{
    /// <summary>
    /// Values are explicit and the Description is the menu label; the ordinals are what gets
    /// stored.
    /// </summary>
    public enum SelectionMethod
    {
        /// <summary>
        /// Standard selection: Click selects/deselects, ctrl+click adds, shift+click expands selection, alt+click shrinks selection.
        /// Drag to select multiple items in rectangle.
        /// </summary>
        [Description("Standard")]
        Standard = 0,

        /// <summary>
        /// Right-click action: Cmd+click triggers collective action, Shift+click continues multi-action sequence.
        /// Action performed only on MouseUp event.
        /// </summary>
        [Description("Sticky Action")]
        StickyAction = 1,

        /// <summary>
        /// Smart selection: Click cycles through groups with history.
        /// </summary>
        [Description("Smart")]
        Smart = 2,

        /// <summary>
        /// Multi-group selection: Click groups, then drag to position/color edit.
        /// </summary>
        [Description("Multi-Group")]
        MultiGroup = 3
    }
}
