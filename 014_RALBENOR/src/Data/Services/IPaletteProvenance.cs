using RALBENOR.Data.Models.State.Palettes;
using System.Reactive;

namespace RALBENOR.Data.Services;

/// <summary>
/// Records which palette each parameter level was last applied from, so that tiles and markings can
/// follow it.
/// </summary>
public interface IPaletteProvenance
{
    // The palette a parameter level was last applied from, if any.
    Guid? PaletteOf(PaletteLinkKey key);

    // The parameter levels a palette last applied - the marking to clear when it is
    // edited away or deleted.
    IReadOnlyList<PaletteLinkKey> KeysFrom(Guid paletteId);

    // Removes the mark from these parameter levels - they have changed value in a way
    // that no longer matches the palette they were applied from.
    void Forget(IReadOnlyCollection<PaletteLinkKey> keys);

    // While the returned scope is held, anything dispatched by the caller is taken to
    // be the palette's own work, not a change made afterwards - the parameter level
    // store stamps it instead of forgetting it. Subscribers that react to a dispatch by
    // saying a level is no longer from a palette must skip the dispatch while a scope
    // is held.
    IDisposable Applying(Guid paletteId, IReadOnlyCollection<PaletteLinkKey> keys);

    /// <summary>
    /// Fires after a mark is stamped or forgotten, so that tiles can redraw.
    /// </summary>
    IObservable<Unit> Changed { get; }
}
