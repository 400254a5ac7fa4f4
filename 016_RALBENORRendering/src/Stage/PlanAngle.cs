using System;

namespace RALBENOR.Rendering.Stage;

/// <summary>Angle arithmetic shared by the plan-view controls that manipulate beam direction.</summary>
public static class PlanAngle
{
    public const float DegToRad = MathF.PI / 180f;

    /// <summary>A half turn, in degrees: the heading of the reverse direction is the heading plus this.</summary>
    public const float HalfTurn = 180f;

    /// <summary>
    /// Normalises <paramref name="degrees" /> into the half-open interval
    /// <c>[0, 360)</c>.
    /// </summary>
    public static float Wrap(float degrees)
    {
        // Non-finite input counts as 0. C# % keeps the dividend's sign, so -30 % 360 is -30, and
        // adding 360 gives 330.
        float wrapped = (float.IsFinite(degrees) ? degrees : 0f) % 360f;
        if (wrapped < 0f)
            wrapped += 360f;
        // A tiny negative such as -1e-6 plus 360 rounds to exactly 360 in float, so that case maps
        // to 0 to keep the result inside [0, 360).
        return wrapped >= 360f ? 0f : wrapped;
    }

    /// <summary>
    /// Normalises <paramref name="degrees" /> into the half-open interval
    /// <c>[0, 360)</c>, in double precision.
    /// </summary>
    public static double Wrap(double degrees)
    {
        double wrapped = (double.IsFinite(degrees) ? degrees : 0d) % 360d;
        if (wrapped < 0d)
            wrapped += 360d;
        return wrapped >= 360d ? 0d : wrapped;
    }

    /// <summary>Returns the shortest unsigned angle, in degrees, between two headings.</summary>
    public static float Between(float a, float b)
    {
        // Both sides are already in [0, 360). Folding anything over 180 gives the short way round:
        // 350 and 10 differ by 340, which becomes 20.
        float difference = MathF.Abs(Wrap(a) - Wrap(b)) % 360f;
        return difference > 180f ? 360f - difference : difference;
    }
}
