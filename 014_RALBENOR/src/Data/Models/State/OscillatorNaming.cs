/*
 * Builds display names for oscillators from their function and the fixture channels they drive.
 * Compose formats one label. WithMissingOscillatorNames looks up each unnamed oscillator's fader
 * ids in the fixtures to get addresses and labels, then rebuilds the show state with the new
 * names.
 */
using System.Collections.Immutable;
using System.Linq;
using RALBENOR.Data.Fixtures;
using RALBENOR.Utils;

namespace RALBENOR.Data.Models.State;

public static class OscillatorNaming
{
    public static string Compose(string? baseName, OscillationFunc func, IEnumerable<(int Address, string Name)> faders)
    {
        // A null, empty or whitespace base name falls back to the function's ToString text.
        var b = string.IsNullOrWhiteSpace(baseName) ? func.ToString() : baseName!;
        var list = faders.OrderBy(x => x.Address).ToList();
        if (list.Count == 0) return b + " (No faders)";
        // Only the three lowest-addressed faders are listed, with line breaks stripped so the name
        // stays on one line; for example, five faders A to E with base X give "X (5: A,B,C...)".
        var names = list.Take(3).Select(x => (x.Name ?? "").Replace("\r", "").Replace("\n", ""));
        return $"{b} ({list.Count}: {string.Join(',', names)}{(list.Count > 3 ? "..." : string.Empty)})";
    }

    public static ShowState WithMissingOscillatorNames(this ShowState state, IReadOnlyCollection<FixtureRecord> fixtures)
    {
        // Check if there are any oscillators with null or empty names
        var hasMissingNames = state.Banks.Any(b => b.Programs.Any(p => p.GroupManager.Oscillators.Any(o => string.IsNullOrEmpty(o.Name))));
        // A name made only of whitespace counts as present, and when no name is missing the same
        // state instance is returned.
        if (!hasMissingNames) return state; // No changes needed

        // Build channel id -> (absolute address, label) map from fixtures
        var map = new Dictionary<Guid, (int Abs, string Label)>();
        foreach (var f in fixtures)
        {
            // Universes count from 1, so universe 2 with start channel 10 gives UniverseSize + 10,
            // and each channel's offset is then added.
            var baseAddr = (f.Universe - 1) * AppConstraints.UniverseSize + f.StartChannel;
            foreach (var ch in f.Channels)
            {
                var abs = baseAddr + ch.Offset;
                var label = string.IsNullOrEmpty(ch.MappingName) ? ch.Metadata.Name : ch.MappingName;
                // If a channel id appears twice, the last fixture's entry wins; fader ids missing
                // from this map are dropped before Compose, so they are neither counted nor
                // listed.
                map[ch.Id] = (abs, label);
            }
        }

        // Create new state with updated oscillator names
        var newState = state with
        {
            Banks = state.Banks.Select(bank => bank with
            {
                Programs = bank.Programs.Select(program => program with
                {
                    GroupManager = program.GroupManager with
                    {
                        Oscillators = program.GroupManager.Oscillators.Select(osc => 
                            !string.IsNullOrEmpty(osc.Name) ? osc : osc with { 
                                Name = Compose(null, osc.Func, osc.FadersIds.Where(map.ContainsKey).Select(id => map[id]))
                            }
                        ).ToImmutableList().WithValueSemantics()
                    }
                }).ToImmutableList().WithValueSemantics()
            }).ToImmutableList().WithValueSemantics()
        };

        return newState;
    }
}
