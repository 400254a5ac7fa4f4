/*
 * Hands universes to the Art-Net DMX receive page by running its commands through the fabric, and
 * lends and takes back universe instances from a private UniverseCache that the listener creates
 * itself.
 */
using System;
using System.Collections.Concurrent;
using RALBENOR.Data.Models.Network;
using RALBENOR.Output.Network;
using RALBENOR.Utils.Cache;
using RALBENOR.ViewModels;

namespace RALBENOR.Models.Universe;

public sealed class UniverseListener : IUniverseListener
{
    private readonly IArtNetDmxReceivePageViewModel     artNetDmxReceivePageViewModel;
    private readonly UniverseCache                      cache = new();
    
    public UniverseListener(IFabric fabric, IArtNetDmxReceivePageViewModel artNetDmxReceivePageViewModel)
    {
        this.Fabric = fabric ?? throw new ArgumentNullException(nameof(fabric));
        this.artNetDmxReceivePageViewModel = artNetDmxReceivePageViewModel ?? throw new ArgumentNullException(nameof(artNetDmxReceivePageViewModel));
    }
    
    private IFabric Fabric { get; set; }
    
    private IArtNetDmxReceivePageViewModel ArtNetDmxReceivePageViewModel => this.artNetDmxReceivePageViewModel;
    
    private UniverseCache Cache => this.cache;
    
    public void AddUniverse(IUniverse universe)
    {
        // The universe goes into the receive history first and is then added as a node; both
        // commands receive the same universe object.
        this.Fabric.ExecuteCommand(this.ArtNetDmxReceivePageViewModel.AddUniverseToHistoryCommand, universe);
        this.Fabric.ExecuteCommand(this.ArtNetDmxReceivePageViewModel.AddNodeCommand, universe);
    }

    public IUniverse? GetUniverseFromCache()
    {
        // The result may be null, so callers must handle the case where the cache has no universe
        // to give.
        return this.Cache.GetAvailableUniverse();
    }

    public void ReturnUniverseToCache(IUniverse universe)
    {
        this.Cache.ReturnUniverseToCache(universe);
    }
}
