/*
 * Compares the fader states of the working show's active program with the program of the same id
 * in the committed show. It lazily yields a SetFaderAudioBinding for each fader whose level,
 * attack, release or band index differs. A fader missing from the committed program is treated as
 * all zeros. Because the method is an iterator, even the null checks run only once enumeration
 * starts.
 */
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Emits per‑fader audio binding mutations for any fader whose Sound range or band differs.
/// </summary>
public static class AudioBindingDiff
{
    public static IEnumerable<IPerformanceShowMutation> Diff(ShowState committed, ShowState working)
    {
        ArgumentNullException.ThrowIfNull(committed);
        ArgumentNullException.ThrowIfNull(working);

        // With no active program there is nothing to compare, so nothing is yielded.
        var activeFaders = working.ActiveProgram?.States
            ?? Enumerable.Empty<RALBENOR.Data.Models.FaderState>();

        // The committed program is searched across all banks. When none matches, every working
        // fader takes the new-fader branch. ToDictionary throws if fader ids repeat.
        var beforeLookup = (committed.Banks
            .SelectMany(b => b.Programs)
            .FirstOrDefault(p => p.Id == working.ActiveProgramId)?.States
            ?? Enumerable.Empty<RALBENOR.Data.Models.FaderState>())
            .ToDictionary(f => f.Id);

        foreach (var fader in activeFaders)
        {
            if (!beforeLookup.TryGetValue(fader.Id, out var before))
            {
                if (fader.SoundLevel != 0 || fader.SoundAttack != 0
                    || fader.SoundRelease != 0 || fader.SoundBandIndex != 0)
                {
                    yield return new SetFaderAudioBinding(
                        fader.Id, fader.SoundLevel, fader.SoundAttack, fader.SoundRelease,
                        fader.SoundBandIndex);
                }
                continue;
            }

            if (before.SoundLevel != fader.SoundLevel
                || before.SoundAttack != fader.SoundAttack
                || before.SoundRelease != fader.SoundRelease
                || before.SoundBandIndex != fader.SoundBandIndex)
            {
                yield return new SetFaderAudioBinding(
                    fader.Id, fader.SoundLevel, fader.SoundAttack, fader.SoundRelease,
                    fader.SoundBandIndex);
            }
        }
    }
}
