namespace RALBENOR.Data.Models.State.LedMapping
{
    /// <summary>
    /// Reading direction for grid-generated strip fixtures. Rows = horizontal, Columns = vertical.
    /// </summary>
    public enum GridAxis
    {
        /// <summary>Each fixture is a row LED, index-ed left→right (pixel 0 at left).</summary>
        Rows = 0,

        /// <summary>Each fixture is a column LED, index-ed top→bottom (pixel 0 at top).</summary>
        Columns = 1,

        /// <summary>Horizontal reading; the same as <see cref="Rows"/>.</summary>
        Horizontal = Rows
    }
}
