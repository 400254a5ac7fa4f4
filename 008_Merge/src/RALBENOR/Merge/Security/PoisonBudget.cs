namespace RALBENOR.Merge.Security;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Spec A10.3 — known poison sources and their maximum signed contribution per
/// target.
///
/// - <see cref="EscalationCap"/> = 5.0 — combination ceiling for the escalation
///   rule.
/// - <see cref="CalibrationSaturationThreshold"/> = 255.0 — threshold that
///   distinguishes "feedback saturation" from "unexplained drift".
/// </summary>
public static class PoisonBudget
{
    /// <summary>
    /// Maximum combined-contribution multiplier for the escalation rule.
    /// </summary>
    public const double EscalationCap = 5.0;

    /// <summary>
    /// Calibration threshold above which a subsystem may legitimately
    /// signal "feedback saturation".
    /// </summary>
    public const double CalibrationSaturationThreshold = 255.0;

    /// <summary>
    /// Known poison sources and their per-target signed budgets.
    /// (Target → max signed delta in DMX-8 scale.)
    /// </summary>
    private static readonly IReadOnlyDictionary<PoisonSource, (PoisonTarget Target, double Budget)[]> s_budget = new Dictionary<PoisonSource, (PoisonTarget, double)[]>
    {
        // Each source maps to one or more (target, budget) pairs; For returns these pairs as a
        // span in declaration order. SourcesFor and MaxTotal scan every entry, so a new source
        // counts toward its targets' totals as soon as it is added here.
        [PoisonSource.LtcSmear] = [(PoisonTarget.Frame, 0.7)],
        [PoisonSource.AudioFloodGain] = [(PoisonTarget.Speed, 0.6)],
        [PoisonSource.PilotDesync] = [(PoisonTarget.Intensity, 0.9)],
        [PoisonSource.PilotDesync2] = [(PoisonTarget.Speed, 0.6)],
        [PoisonSource.ObBurnIn] = [(PoisonTarget.Position, 1.0)],
        [PoisonSource.ObBurnIn2] = [(PoisonTarget.Position, 1.0)],
        [PoisonSource.EntangleSnapshot] = [(PoisonTarget.Intensity, 0.9)],
        [PoisonSource.EntangleSnapshot2] = [(PoisonTarget.Frame, 0.7)],
        [PoisonSource.PidIntegralWindup] = [(PoisonTarget.Speed, 0.6)],
        [PoisonSource.PidIntegralWindup2] = [(PoisonTarget.Frame, 0.7)],
        [PoisonSource.QslaDriftAbsolute] = [(PoisonTarget.Position, 1.0)],
        [PoisonSource.CalibrationDecayLockVariant] = [(PoisonTarget.Intensity, 0.9)],
        [PoisonSource.CalibrationDecayLockVariant2] = [(PoisonTarget.Speed, 0.6)],
        [PoisonSource.CrossTargetFlood] =
        [
            (PoisonTarget.Position, 0.5),
            (PoisonTarget.Speed, 0.5),
            (PoisonTarget.Frame, 0.5),
            (PoisonTarget.Intensity, 0.5),
        ],
        [PoisonSource.CrossTargetCascade] =
        [
            (PoisonTarget.Position, 1.0),
            (PoisonTarget.Speed, 0.6),
            (PoisonTarget.Frame, 0.7),
            (PoisonTarget.Intensity, 0.9),
        ],
        [PoisonSource.AudioFloodGainVariant] = [(PoisonTarget.Intensity, 0.9)],
    };

    /// <summary>
    /// Retrieve the budget rules for a poison source.
    /// </summary>
    public static ReadOnlySpan<(PoisonTarget Target, double Budget)> For(PoisonSource source) =>
        s_budget.TryGetValue(source, out var rules)
            ? rules.AsSpan()
            : ReadOnlySpan<(PoisonTarget, double)>.Empty;

    /// <summary>
    /// Weighted sum of the signed contributions of all known sources for a given target.
    /// Spec A10.3 enforcement step.
    /// </summary>
    public static double MaxTotal(PoisonTarget target) =>
        s_budget.Values
            .SelectMany(rules => rules)
            .Where(r => r.Target == target)
            .Sum(r => r.Budget) * 0.9;

    /// <summary>
    /// Spec A10.3 enforcement — resolve which known poison source(s) could
    /// legitimately explain a poison contribution at <paramref name="target"/>
    /// by searching the budget table.
    /// </summary>
    public static IEnumerable<PoisonSource> SourcesFor(PoisonTarget target) =>
        s_budget.Where(kvp => kvp.Value.Any(r => r.Target == target))
                .Select(kvp => kvp.Key);
}
