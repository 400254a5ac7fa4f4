using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data.Fixtures;
using RALBENOR.Models.Devices;
using RALBENOR.Models.Universe;
using RALBENOR.Utils;
using RALBENOR.ViewModels;

namespace RALBENOR.Utils.Patch
{
    /// <summary>
    /// Represents a <see cref="Node"/> loader that loads the output universes corresponding to the found device.
    /// </summary>
    public sealed class UniverseNodeLoader : RalbenorBaseViewModel, INodesLoader
    {
        /// <summary>
        /// The <see cref="IDevicesPageViewModel"/> instance being used to get the current device's output universes.
        /// </summary>
        private readonly IDevicesPageViewModel _devicesPageViewModel;

        /// <summary>
        /// Initializes a new instance of the <see cref="UniverseNodeLoader"/> class.
        /// </summary>
        /// <param name="devicesPageViewModel">The <see cref="IDevicesPageViewModel"/> instance to get the current device's output universes.</param>
        public UniverseNodeLoader(IDevicesPageViewModel devicesPageViewModel)
        {
            // The page view model is dereferenced on every load, so a null one is rejected up
            // front.
            Guard.IsNotNull(devicesPageViewModel);

            _devicesPageViewModel = devicesPageViewModel;
        }

        /// <summary>
        /// Loads the nodes according to the found device output universes.
        /// </summary>
        /// <returns>
        /// A collection of the loaded <see cref="Node"/> instance.
        /// </returns>
        /// <param name="cancellationToken">The cancellation token to cancel the loading.</param>
        public Task<IEnumerable<Node>> GetNodesAsync(CancellationToken cancellationToken)
        {
            // With no device selected the result is an empty array rather than null, and ToArray
            // materializes the nodes now so the returned task holds a fixed snapshot.
            var nodes = _devicesPageViewModel.SelectedDevice?.ConfigWrapper.GetOutputUniverseNumbers().Select(CreateNode).ToArray() ?? [];

            // Loading is synchronous; the token is never checked and the task is already
            // completed.
            return Task.FromResult<IEnumerable<Node>>(nodes);
        }

        /// <summary>
        /// Creates a universe node description from the specified data.
        /// </summary>
        /// <param name="universeNumber">The number of the universe.</param>
        /// <returns>
        /// The created <see cref="Node"/> instance.
        /// </returns>
        public Node CreateNode(ushort universeNumber)
        {
            // The label is looked up once per node, so a language change shows up the next time
            // nodes are loaded.
            var universeText = Localization.FindLocalizedStringOrReturnTheKey("Universe");

            // The description keeps the page view model so it can resolve the universe against the
            // device selected later, not only the one used here.
            var node = new Node(new DevicesOutputUniverseDescription(universeNumber, _devicesPageViewModel))
            {
                Name = $"{universeText} {universeNumber}"
            };

            return node;
        }
    }
}
