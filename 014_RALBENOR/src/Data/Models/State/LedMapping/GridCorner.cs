namespace RALBENOR.Data.Models.State.LedMapping
{
    /// <summary>
    /// Which corner of the base shape is the traversal start point for grid strip ordering.
    /// </summary>
    public enum GridCorner
    {
        /// <summary>
        /// Values are explicit so stored settings stay stable.
        /// </summary>
        TopLeft = 0,
        TopRight = 1,
        BottomLeft = 2,
        BottomRight = 3
    }
}
