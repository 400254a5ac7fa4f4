/*
 * Pool of IUniverse instances: GetAvailableUniverse pops the most recently returned one or
 * constructs a new Universe, and ReturnUniverseToCache pushes one back unchanged for reuse.
 */
using System.Collections.Concurrent;
using RALBENOR.Data.Models.Network;

namespace RALBENOR.Utils.Cache
{
    public sealed class UniverseCache
    {
        private readonly ConcurrentStack<IUniverse> _universes = new();

        public IUniverse GetAvailableUniverse()
        {
            if (!_universes.TryPop(out var universe))
            {
                universe = new Universe();
            }

            return universe;
        }

        public void ReturnUniverseToCache(IUniverse universe) =>
            _universes.Push(universe);
    }
}
