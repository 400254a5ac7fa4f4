/*
 * Removes program automations whose target id belongs to the removed fixtures or states, and
 * restores them from a snapshot. Cloning leaves automations untouched and returns the program as
 * it is. Remove runs Holds first so an unaffected program keeps its instance.
 */
using System;
using System.Collections.Immutable;
using System.Linq;

using RALBENOR.Utils;

namespace RALBENOR.Data.Models.State.FixtureScoped.Handlers;

public sealed class ProgramAutomationsData : IFixtureScopedProgramData
{
    public bool Holds(ProgramState program, FixtureRemovalKeys keys)
    {
        foreach (AutomationMapping automation in program.ProgramAutomations)
        {
            if (!OwnsTarget(keys, automation))
                continue;

            return true;
        }

        return false;
    }

    /// <summary>
    /// A target is owned when its id is in TargetIds or RemovedStateIds.
    /// </summary>
    private static bool OwnsTarget(FixtureRemovalKeys keys, AutomationMapping automation)
        => keys.TargetIds.Contains(automation.TargetId) || keys.RemovedStateIds.Contains(automation.TargetId);

    public ProgramState Remove(ProgramState program, FixtureRemovalKeys keys)
    {
        if (!Holds(program, keys))
            return program;

        return program with
        {
            ProgramAutomations = program.ProgramAutomations
                .Where(a => !OwnsTarget(keys, a))
                .ToImmutableList()
                .WithValueSemantics()
        };
    }

    public ProgramState Clone(ProgramState program, FixtureCloneKeys keys) => program;

    public ProgramState Restore(ProgramState program, ProgramState snapshot, FixtureRemovalKeys keys)
    {
        System.Collections.Generic.List<AutomationMapping>? additions = null;

        foreach (AutomationMapping automation in snapshot.ProgramAutomations)
        {
            if (!OwnsTarget(keys, automation))
                continue;
            // Contains uses the list's default equality for AutomationMapping, so a mapping
            // already present is not added twice; restored mappings are appended in snapshot
            // order.
            if (program.ProgramAutomations.Contains(automation))
                continue;

            (additions ??= []).Add(automation);
        }

        if (additions is null)
            return program;

        return program with
        {
            ProgramAutomations = program.ProgramAutomations.AddRange(additions).WithValueSemantics()
        };
    }
}
