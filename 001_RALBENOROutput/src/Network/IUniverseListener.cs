/*
 * Accepts universes and hands universe objects out of, and back into, a cache.
 */
using RALBENOR.Data.Models.Network;

namespace RALBENOR.Output.Network;

public interface IUniverseListener
{
  void AddUniverse(IUniverse universe);
  IUniverse GetUniverseFromCache();
  void ReturnUniverseToCache(IUniverse universe);
}
