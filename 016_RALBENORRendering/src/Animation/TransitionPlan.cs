using System;
using System.Collections.Generic;
using System.Linq;

namespace RALBENOR.Rendering.Animation;

/// <summary>
/// An ordered collection of <see cref="ITweenTickable"/> steps plus an optional completion
/// callback. <see cref="Progress"/> is deliberately the minimum across steps, not the maximum,
/// so a plan reports incomplete until its slowest step does.
/// </summary>
public sealed class TransitionPlan
{
    private readonly IReadOnlyList<ITweenTickable> _steps;

    public Action? OnComplete { get; init; }

    /// <summary>
    /// The steps are copied into a list, so later changes to the source sequence do not affect the
    /// plan.
    /// </summary>
    public TransitionPlan(IEnumerable<ITweenTickable> steps) => _steps = steps.ToList();

    /// <summary>
    /// An empty plan is complete immediately, since All is true on an empty list.
    /// </summary>
    public bool IsComplete => _steps.All(s => s.IsComplete);

    /// <summary>
    /// Progress reflects elapsed time, not eased progress.
    /// </summary>
    public double Progress => _steps.Count == 0 ? 1.0 : _steps.Min(s => s.Progress);

    public void Tick(double dt)
    {
        // An already-complete step is skipped rather than ticked again, so it stops writing to
        // its knob once finished.
        for (var i = 0; i < _steps.Count; i++)
        {
            if (!_steps[i].IsComplete)
                _steps[i].Tick(dt);
        }
    }
}
