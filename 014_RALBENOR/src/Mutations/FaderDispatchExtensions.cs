using RALBENOR.Data.Models;
using RALBENOR.Mutations.Show;
using RALBENOR.Selectors;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Mutations;

/// <summary>
/// Live fader writes: a fresh <see cref="FaderState"/> read from the store transformed through
/// a model method and dispatched as a whole <see cref="SetFaderRecord"/>.
/// </summary>
public static class FaderDispatchExtensions
{
    /// <summary>
    /// Reads the fader's current state from the store, applies the model transform and
    /// dispatches the changed record. A call whose transform is the identity, an unattached
    /// fader or an unknown id is a no-op.
    /// </summary>
    public static void DispatchFaderUpdate(
        this IFaderViewModel fader,
        Func<FaderState, FaderState> updater)
    {
        // Without a store or dispatcher the fader is not attached to a show, so there is nothing
        // to read or write.
        var store = fader.ConfigStore;
        var dispatcher = fader.Dispatcher;
        if (store == null || dispatcher == null)
            return;

        var current = ShowSelectors.GetFaderById(store.Current, fader.Id);
        if (current == null)
            return;

        // Updaters signal "no change" by returning the same instance; a value-equal copy still
        // dispatches.
        var updated = updater(current);
        if (ReferenceEquals(updated, current))
            return;

        // The whole record is sent, not a field delta; the resolver key is null when no resolver
        // is set.
        dispatcher.Dispatch(new SetFaderRecord(fader.Id, updated, fader.Resolver?.ResolveKey(fader.Id)));
    }
}
