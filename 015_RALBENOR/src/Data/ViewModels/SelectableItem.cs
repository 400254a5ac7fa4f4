using CommunityToolkit.Diagnostics;

using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.Data.ViewModels
{
    /// <summary>
    /// A generic class that allows selecting a generic item from a collection
    /// </summary>
    /// <typeparam name="T">The type of item to be selected</typeparam>
    public partial class SelectableItem<T> : RALBENOR.Data.ViewModels.SelectableItem
    {
        /// <summary>
        /// The generated Value property raises change notifications when the wrapped item is
        /// replaced.
        /// </summary>
        [Reactive] private T value;

        /// <summary>
        /// Class Constructor
        /// </summary>
        public SelectableItem() {}

        /// <summary>
        /// Class Constructor specifying the item being selected
        /// </summary>
        /// <param name="item">The item being selected</param>
        public SelectableItem(T item)
        {
            // Writing the backing field skips the generated setter, so no change notification
            // fires during construction.
            this.value = item;
        }
    }
}
