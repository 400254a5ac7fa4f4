using System;

namespace RALBENOR.Rendering.Animation;

/// <summary>
/// Stateless easing curves mapping normalized time in [0, 1] to an eased progress value. Every
/// curve fixes f(0) = 0 and f(1) = 1 exactly so an eased tween always lands on its target value
/// at <see cref="Tween{T}.IsComplete"/> regardless of the easing chosen.
/// </summary>
public static class Easing
{
    /// <summary>
    /// The curves expect t in [0, 1]; Tween clamps before calling them.
    /// </summary>
    public static double Linear(double t) => t;

    public static double EaseInQuad(double t) => t * t;

    public static double EaseOutQuad(double t) => 1.0 - ((1.0 - t) * (1.0 - t));

    public static double EaseInOutQuad(double t) =>
        t < 0.5 ? 2.0 * t * t : 1.0 - (Math.Pow((-2.0 * t) + 2.0, 2.0) / 2.0);

    /// <summary>
    /// Worked numbers: f(0.25) = 0.0625, f(0.5) = 0.5, f(0.75) = 0.9375.
    /// </summary>
    public static double EaseInOutCubic(double t) =>
        t < 0.5 ? 4.0 * t * t * t : 1.0 - (Math.Pow((-2.0 * t) + 2.0, 3.0) / 2.0);

    public static double EaseInOutSine(double t) =>
        -(Math.Cos(Math.PI * t) - 1.0) / 2.0;
}
