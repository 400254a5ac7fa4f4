using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations;

/// <summary>
/// Review view of a set of changes: the program-scoped change groups, followed by the setup,
/// patch and fixture changes. The summary is empty when every list is empty.
/// </summary>
public sealed record ChangeSummary(
    IReadOnlyList<ProgramChangeGroup> ProgramChanges,
    IReadOnlyList<LoggedChange>       SetupChanges,
    IReadOnlyList<LoggedChange>       PatchChanges,
    IReadOnlyList<LoggedChange>       FixtureChanges)
{
    /// <summary>
    /// A program group with an empty Changes list still makes the summary non-empty, so IsEmpty can
    /// be false while TotalChangeCount is 0.
    /// </summary>
    public bool IsEmpty =>
        ProgramChanges.Count == 0 && SetupChanges.Count == 0
        && PatchChanges.Count == 0 && FixtureChanges.Count == 0;

    /// <summary>
    /// Counts every change: a group adds its Changes count, not 1, and its Unchanged keys are never
    /// counted. Example: two groups with 3 and 2 changes plus 1 setup change give 6.
    /// </summary>
    public int TotalChangeCount =>
        SetupChanges.Count + PatchChanges.Count + FixtureChanges.Count
        + ProgramChanges.Sum(p => p.Changes.Count);
}

/// <summary>
/// One program's changes, in order. `Unchanged` optionally carries the attribute keys the group
/// includes without a change, and is `null` when none are carried.
/// </summary>
public sealed record ProgramChangeGroup(
    Guid ProgramId,
    IReadOnlyList<LoggedChange> Changes,
    IReadOnlySet<AttributeKey>? Unchanged = null);

/// <summary>
/// One logged change: the source mutation, its intent, the program active at the time, and the
/// state captured before it (show, fixtures or stage).
/// </summary>
public sealed record LoggedChange(
    object SourceMutation,
    IntentSource Intent,
    Guid ActiveProgramId,
    ShowState? ShowBefore = null,
    FixtureStoreState? FixturesBefore = null,
    RALBENOR.Data.Models.State.Visualiser.VisualiserLayout? StageBefore = null);

/// <summary>
/// A review target naming a channel.
/// </summary>
public readonly record struct ChannelTarget(Guid ChannelId);
