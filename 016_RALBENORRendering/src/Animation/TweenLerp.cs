using System;
using System.Numerics;

namespace RALBENOR.Rendering.Animation;

/// <summary>
/// Per-type linear interpolation backing <see cref="Tween{T}"/>, keyed off the closed scalar /
/// vector set the knob reflector can hand back (<see cref="double"/>, <see cref="float"/>,
/// <see cref="int"/>, <see cref="byte"/>, <see cref="Vector2"/>, <see cref="Vector3"/>,
/// <see cref="Vector4"/>). Any other <c>T</c> throws
/// <see cref="NotSupportedException"/> when a <see cref="Tween{T}"/> is created rather than
/// silently falling back to a no-op or identity interpolation.
/// </summary>
public static class TweenLerp
{
    public static Func<T, T, double, T> For<T>()
    {
        var t = typeof(T);
        if (t == typeof(double))
        {
            // The cast goes through object because Func<double, ...> has no static conversion to
            // Func<T, ...>. At runtime T is double, so the cast succeeds.
            return (Func<T, T, double, T>)(object)new Func<double, double, double, double>(static (a, b, f) => a + ((b - a) * f));
        }

        if (t == typeof(float))
        {
            return (Func<T, T, double, T>)(object)new Func<float, float, double, float>(static (a, b, f) => (float)(a + ((b - a) * f)));
        }

        if (t == typeof(int))
        {
            // Rounded on each call from the endpoints, not accumulated: a = 0, b = 10, f = 0.25
            // gives 2.5, which rounds to 2.
            return (Func<T, T, double, T>)(object)new Func<int, int, double, int>(static (a, b, f) => (int)Math.Round(a + ((b - a) * f)));
        }

        if (t == typeof(byte))
        {
            // Clamped to 0-255 so an easing value outside [0, 1] cannot wrap the byte.
            return (Func<T, T, double, T>)(object)new Func<byte, byte, double, byte>(static (a, b, f) => (byte)Math.Clamp((int)Math.Round(a + ((b - a) * f)), 0, 255));
        }

        if (t == typeof(Vector2))
        {
            // The factor is narrowed to float for System.Numerics.
            return (Func<T, T, double, T>)(object)new Func<Vector2, Vector2, double, Vector2>(static (a, b, f) => Vector2.Lerp(a, b, (float)f));
        }

        if (t == typeof(Vector3))
        {
            return (Func<T, T, double, T>)(object)new Func<Vector3, Vector3, double, Vector3>(static (a, b, f) => Vector3.Lerp(a, b, (float)f));
        }

        if (t == typeof(Vector4))
        {
            return (Func<T, T, double, T>)(object)new Func<Vector4, Vector4, double, Vector4>(static (a, b, f) => Vector4.Lerp(a, b, (float)f));
        }

        throw new NotSupportedException($"No tween interpolation is defined for {t.FullName}.");
    }
}
