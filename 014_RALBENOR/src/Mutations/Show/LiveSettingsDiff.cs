using System;
using System.Collections.Generic;
using System.Linq;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show
{
  /// <summary>
  /// Change detection between two whole show states: finds changes by
  /// diffing the committed and working show trees.
  /// </summary>
  public static class LiveSettingsDiff
  {
    /// <summary>
    /// State switches (Inverted, IsLocked) changed between the committed
    /// show and the working show, matched by fader Guid within the working
    /// show's active program.
    /// </summary>
    public static IEnumerable<FaderState> FaderSwitches(
      ShowState committed,
      ShowState working)
    {
      ArgumentNullException.ThrowIfNull(committed);
      ArgumentNullException.ThrowIfNull(working);

      // Looks up the committed program by the working show's active program Guid, so a program
      // that is only in the working show yields an empty map and no results.
      var committedById = committed.Banks
        .SelectMany(b => b.Programs)
        .FirstOrDefault(p => p.Id == working.ActiveProgramId)
        ?.States
        .ToDictionary(f => f.Id)
        ?? new Dictionary<System.Guid, FaderState>();

      // Faders without a committed counterpart are skipped, because there is nothing to compare
      // them with.
      foreach (var local in working.ActiveProgram?.States ?? Enumerable.Empty<FaderState>())
      {
        if (!committedById.TryGetValue(local.Id, out var other))
        {
          continue;
        }
        if (other.Inverted == local.Inverted && other.IsLocked == local.IsLocked)
        {
          continue;
        }
        // The working fader is returned, so callers see the new switch values.
        yield return local;
      }
    }

    /// <summary>
    /// Fade-in times changed between committed and working, matched by
    /// program Guid across every program in every bank.
    /// </summary>
    public static IEnumerable<SetProgramFadeIn> FadeTimes(
      ShowState committed,
      ShowState working)
    {
      ArgumentNullException.ThrowIfNull(committed);
      ArgumentNullException.ThrowIfNull(working);

      // ToDictionary throws if the same program Guid appears in more than one bank.
      var committedFadeIns = committed.Banks
        .SelectMany(b => b.Programs)
        .ToDictionary(p => p.Id, p => p.FadeIn);

      foreach (var local in working.Banks.SelectMany(b => b.Programs))
      {
        // Programs that exist only in working are ignored; each change becomes a SetProgramFadeIn
        // carrying the working value.
        if (committedFadeIns.TryGetValue(local.Id, out var oldFadeIn)
            && oldFadeIn != local.FadeIn)
        {
          yield return new SetProgramFadeIn(local.Id, local.FadeIn);
        }
      }
    }
  }
}
