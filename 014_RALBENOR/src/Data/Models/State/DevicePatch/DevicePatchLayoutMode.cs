using System;

namespace RALBENOR.Data.Models.State.DevicePatch
{
    /// <summary>
    /// Single value today; the enum is reserved for future layout modes.
    /// </summary>
    public enum DevicePatchLayoutMode
    {
        /// <summary>
        /// Zero is the default, so an uninitialised value still reads as Grid.
        /// </summary>
        Grid = 0
    }
}
