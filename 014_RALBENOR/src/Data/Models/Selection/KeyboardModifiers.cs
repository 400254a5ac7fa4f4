using System;

namespace RALBENOR.Data.Models.Selection
{
    /// <summary>
    /// Flags representing keyboard modifier keys.
    /// </summary>
    [Flags]
    public enum KeyboardModifiers
    {
        /// <summary>
        /// No modifier keys pressed.
        /// </summary>
        None = 0,

        /// <summary>
        /// Command key (Mac) or Ctrl key (Windows/Linux) is pressed.
        /// </summary>
        Command = 1 << 0,

        /// <summary>
        /// Shift key is pressed.
        /// </summary>
        Shift = 1 << 1,

        /// <summary>
        /// Alt/Option key is pressed.
        /// </summary>
        Alt = 1 << 2,

        /// <summary>
        /// Any modifier key group we currently support.
        /// </summary>
        Any = Command | Shift | Alt
    }
}
