using System;

namespace RALBENOR.Rendering.Animation;

/// <summary>
/// A reusable "driver + action" pair for one knob's own native numeric type: ticks a
/// <see cref="Tween{T}"/> and immediately invokes a caller-supplied <c>Action&lt;T&gt;</c> with
/// its current value after the tick. <see cref="TransitionPlan"/> ticks a collection of these
/// together, so a whole preset transition is just N knobs' <see cref="TweenStep"/>s running in
/// lockstep — no bespoke loop per knob type at the call site.
/// </summary>
public sealed class TweenStep : ITweenTickable
{
    private readonly ITweenTickable _tween;
    private readonly Action _apply;

    public TweenStep(ITweenTickable tween, Action apply)
    {
        _tween = tween;
        _apply = apply;
    }

    public bool IsComplete => _tween.IsComplete;

    public double Progress => _tween.Progress;

    public void Tick(double dt)
    {
        _tween.Tick(dt);
        // Applied after the tick so the setter gets the post-tick value. It runs on every tick,
        // including the one that reaches the end.
        _apply();
    }

    public static TweenStep Create<T>(T from, T to, double duration, Action<T> setter, Func<double, double>? easing = null)
    {
        var tween = Tween<T>.Create(from, to, duration, easing);
        // The closure holds the tween, so each call reads its latest CurrentValue.
        return new TweenStep(tween, () => setter(tween.CurrentValue));
    }
}
