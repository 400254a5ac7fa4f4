using System;

namespace RALBENOR.Rendering.Animation;

/// <summary>
/// A single knob interpolation: eased progress from <see cref="From"/> to <see cref="To"/> over
/// <see cref="Duration"/> seconds, stepped by explicit <see cref="Tick"/> calls. The caller
/// drives time, which keeps this trivially testable.
/// </summary>
/// <remarks>
/// <b>Duration 0 is a valid start state</b> (an instant-apply transition):
/// <see cref="CurrentValue"/> is immediately <see cref="To"/>, <see cref="Progress"/> is 1,
/// <see cref="IsComplete"/> is true, and <see cref="Tick(double)"/> is a harmless no-op.
/// </remarks>
public sealed class Tween<T> : ITweenTickable
{
    private double _elapsed;

    public T From { get; }

    public T To { get; }

    public double Duration { get; }

    public Func<double, double> Easing { get; }

    private readonly Func<T, T, double, T> _lerp;

    private Tween(T from, T to, double duration, Func<double, double> easing, Func<T, T, double, T> lerp)
    {
        From = from;
        To = to;
        Duration = duration;
        Easing = easing;
        _lerp = lerp;
    }

    public static Tween<T> Create(T from, T to, double duration, Func<double, double>? easing = null) =>
        new(from, to, duration, easing ?? RALBENOR.Rendering.Animation.Easing.EaseInOutCubic, TweenLerp.For<T>());

    public T CurrentValue
    {
        get
        {
            if (Duration <= 0.0 || IsComplete)
            {
                // Returning To exactly keeps lerp rounding from leaving the value short of its
                // target.
                return To;
            }

            var normalized = Math.Clamp(_elapsed / Duration, 0.0, 1.0);
            return _lerp(From, To, Easing(normalized));
        }
    }

    public double Progress => Duration <= 0.0 ? 1.0 : Math.Clamp(_elapsed / Duration, 0.0, 1.0);

    /// <summary>
    /// The 1e-9 tolerance lets summed float steps, such as 60 ticks of 1/60, count as finished. A
    /// duration of 0 or less is complete from construction.
    /// </summary>
    public bool IsComplete => _elapsed >= Duration - 1e-9;

    /// <summary>
    /// Clamped so a dt that overshoots never pushes Progress above 1.
    /// </summary>
    public void Tick(double dt) => _elapsed = Math.Min(_elapsed + dt, Duration);
}
