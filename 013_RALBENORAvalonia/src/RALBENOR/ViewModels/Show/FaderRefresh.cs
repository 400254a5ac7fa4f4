using System;
using System.Collections.Generic;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;

namespace RALBENOR.ViewModels.Show;

/// <summary>
/// Brings a show's fader view models in line with a show state: each fader takes its state in the
/// active program, and a virtual dimmer fader the level the program plays for its fixture.
/// </summary>
public static class FaderRefresh
{
    public static void FromShowState(IEnumerable<IFaderViewModel> faders, ShowState? state,
        IReadOnlyDictionary<Guid, FixtureRecord> fixtures)
    {
        // Without a state there is nothing to read; the faders keep what they show.
        if (state is null)
        {
            return;
        }

        // The first state with an id wins, as in ShowSelectors.GetFaderById.
        var byId = new Dictionary<Guid, FaderState>();
        foreach (var fader in state.ActiveFaders)
        {
            byId.TryAdd(fader.Id, fader);
        }

        var dimmerLevels = state.PlayedVirtualDimmerValues(fixtures);
        foreach (var fader in faders)
        {
            if (fader.VirtualDimmerFixtureId is { } fixtureId)
            {
                if (dimmerLevels.TryGetValue(fixtureId, out var level))
                {
                    fader.RefreshVirtualDimmerValue(level);
                }
            }
            else if (byId.TryGetValue(fader.Id, out var faderState))
            {
                fader.RefreshState(faderState);
            }
        }
    }
}
