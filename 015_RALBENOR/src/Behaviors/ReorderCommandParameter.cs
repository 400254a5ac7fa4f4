namespace RALBENOR.Behaviors
{
    /// <summary>
    /// Carries the source and target indices of a reorderable-list drop.
    /// </summary>
    public sealed class ReorderCommandParameter
    {
        /// <summary>
        /// Neither index is checked against the list's bounds here.
        /// </summary>
        public int FromIndex { get; }
        public int ToIndex { get; }

        /// <summary>
        /// Values are fixed at construction and cannot change afterwards.
        /// </summary>
        public ReorderCommandParameter(int from, int to)
        {
            FromIndex = from;
            ToIndex = to;
        }
    }
}
