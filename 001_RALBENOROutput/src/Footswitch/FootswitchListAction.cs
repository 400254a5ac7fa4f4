using CommunityToolkit.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Output.Footswitch
{
    /// <summary>
    /// This class store list of actions to trigger. ExecuteAction will fire all action.
    /// </summary>
    internal class FootswitchListAction : IFootswitchAction
    {
        /// <summary>
        /// List of actions for footswitch
        /// </summary>
        private readonly List<IFootswitchAction> Actions = new();

        /// <summary>
        /// Add action to list
        /// </summary>
        /// <param name="action"></param>
        public void AddAction(IFootswitchAction action)
        {
            // Duplicates are allowed, so an action added twice runs twice. Remove takes out only
            // one occurrence.
            Actions.Add(action);
        }

        /// <summary>
        /// Remove action from list
        /// </summary>
        /// <param name="action"></param>
        public void RemoveAction(IFootswitchAction action)
        {
            Actions.Remove(action);
        }

        /// <summary>
        /// Clear actions from list
        /// </summary>
        public void Clear()
        {
            Actions.Clear();
        }

        /// <inheritdoc/>
        public Task ExecuteActionAsync(CancellationToken cancellationToken)
        {
            // The list is copied first so that adding or removing an action while the tasks start
            // does not break the enumeration. An empty list finishes at once.
            return Task.WhenAll(Actions.ToList().Select(o => o.ExecuteActionAsync(cancellationToken)));
        }
    }
}
