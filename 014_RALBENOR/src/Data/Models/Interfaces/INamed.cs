namespace RALBENOR.Data.Models.Interfaces
{
    /// <summary>
    /// An entity that has an arbitrary string assigned as a name or title.
    /// </summary>
    public interface INamed
    {
        /// <summary>
        /// Not guaranteed unique.
        /// </summary>
        string Name { get; }
    }
}
