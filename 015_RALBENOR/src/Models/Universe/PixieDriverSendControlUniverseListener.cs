/*
 * Adapts a PixieDriver send view model to the universe listener contract. Each incoming universe
 * goes straight to the view model for sending, while spare universe objects are lent and taken
 * back through a cache that belongs to this listener alone. Nothing is buffered or filtered on the
 * way.
 */
using RALBENOR.Data.Models.Network;
using RALBENOR.Output.Network;
using CommunityToolkit.Diagnostics;
using RALBENOR.Utils.Cache;
using RALBENOR.ViewModels.Controls;

namespace RALBENOR.Models.Universe
{
    /// <summary>Proxy listener for PixieDriver device</summary>
    /// <seealso cref="IUniverseListener" />
    public sealed class PixieDriverSendControlUniverseListener : IUniverseListener
    {
        private readonly IPixieDriverSendControlViewModel _sendViewModel;
        /// <summary>
        /// Created per listener, so a universe taken from one listener's cache should be returned
        /// to that same listener.
        /// </summary>
        private readonly UniverseCache _universeCache = new();

        /// <summary>Initializes a new instance of the <see cref="PixieDriverSendControlUniverseListener"/> class.</summary>
        /// <param name="sendViewModel">PixieDriver send view model.</param>
        public PixieDriverSendControlUniverseListener(IPixieDriverSendControlViewModel sendViewModel)
        {
            // Guard.IsNotNull throws ArgumentNullException, so no listener is built without a
            // target.
            Guard.IsNotNull(sendViewModel);
            _sendViewModel = sendViewModel;
        }

        private IPixieDriverSendControlViewModel SendViewModel => _sendViewModel;

        private UniverseCache UniverseCache => _universeCache;
        #region IUniverseListener Members
        /// <summary>Adds the universe.</summary>
        /// <param name="universe">The universe.</param>
        public void AddUniverse(IUniverse universe)
        {
            // Does not return the universe to the cache; the caller does that through
            // ReturnUniverseToCache.
            SendViewModel.SendUniverse(universe);
        }

        /// <inheritdoc />
        public IUniverse GetUniverseFromCache()
        {
            return UniverseCache.GetAvailableUniverse();
        }

        /// <inheritdoc />
        public void ReturnUniverseToCache(IUniverse universe)
        {
            UniverseCache.ReturnUniverseToCache(universe);
        }

        #endregion
    }
}
