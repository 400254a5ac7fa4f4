using System;
using System.Collections.Generic;
using RALBENOR.Data.Models.State;
using RALBENOR.Mutations;

namespace RALBENOR.Data.Services;

/// <summary>
/// ChangesToKeep is only what the chosen exit action preserves from the session.
/// </summary>
public readonly record struct EditExitDecision(ExitAction Action, IReadOnlyCollection<ChangeSelection> ChangesToKeep);

public sealed record LearnTarget(Guid Id, string Name, string Path, AutomationScope Scope, AutomatableKind Kind);

public sealed record ClearScope(IReadOnlyCollection<Guid> FixtureIds);

/// <summary>
/// Both snapshots are held so a change can be undone to Before or reapplied as After.
/// </summary>
public sealed record WorkingRevert(ShowState Before, ShowState After);

/// <summary>
/// A labelled button on a snackbar. Primary buttons render accented.
/// <see cref="KeepsOpen"/> defers the auto-dismiss that normally fires once any action runs.
/// </summary>
public record NotificationAction(
    string Label,
    Action Callback,
    bool IsPrimary = false,
    bool KeepsOpen = false);
