namespace RALBENOR.ObveZa;

/// <summary>
/// The two-dimensional geometry of a moving head's light: a beam from the lens, a haze below it, and a pool of light on the floor.
/// </summary>
public static class StageCone
    {
    /// <summary>The x coordinate of the axis the beam turns about.</summary>
    public const double PivotX = 110d;

    /// <summary>The y coordinate of the axis the beam turns about.</summary>
    public const double PivotY = 35d;

    /// <summary>The x coordinate of the lens.</summary>
    public const double LensX = 110d;

    /// <summary>The y coordinate of the beam's top.</summary>
    public const double BeamTopY = 46d;

    /// <summary>The beam's half width at its top.</summary>
    public const double BeamTopHalfWidth = 9d;

    /// <summary>The half width the beam gains per unit of its length.</summary>
    public const double BeamSpread = 0.514d;

    /// <summary>The y coordinate where the beam gives way to the haze.</summary>
    public const double HazeTopY = 51d;

    /// <summary>The haze's half width at its top.</summary>
    public const double HazeTopHalfWidth = 6d;

    /// <summary>The half width the haze gains per unit of its length.</summary>
    public const double HazeSpread = 0.26666666666666666d;

    /// <summary>The y coordinate of the floor.</summary>
    public const double FloorY = 153d;

    /// <summary>The share of the cone's length that the beam takes, the rest being the haze.</summary>
    public const double HazeShare = 0.8256880733944955d;

    /// <summary>Half the floor width that one bloom unit spans.</summary>
    private const double BloomHalfUnit = 63.998000000000005;

    /// <summary>The widest pool, in bloom units.</summary>
    public const double WidestBloom = 3d;

    /// <summary>The pool's brightness with no floor light.</summary>
    private const double BaseBrightness = 0.75d;

    /// <summary>The smallest downward share a ray may have and still be taken to meet the floor.</summary>
    private const double MinimumAlong = 1e-06d;

    /// <summary>The distance from the centre taken for an edge ray that never meets the floor.</summary>
    private const double MissDistance = 600d;

    /// <summary>Gets the pool of light the cone makes on the floor.</summary>
    /// <remarks>
    /// The pool starts at the footprint's edge nearer the pivot and runs away from it, at most <see cref="WidestBloom"/> bloom units
    /// across; its brightness rises from <see cref="BaseBrightness"/> to one with the floor light.
    /// </remarks>
    public static FloorBloom Bloom(ConeFootprint foot, double floorLight)
        {
        // The pool runs away from the pivot, so a footprint left of the pivot grows from its right
        // edge toward the left.
        var towardLeft = foot.Centre < PivotX;
        var edge = towardLeft ? foot.Right : foot.Left;
        // The width is capped at three bloom units of twice the half unit each, so the pool never
        // exceeds the widest bloom.
        var width = Math.Min(foot.Width, 383.98800000000006d);

        // The origin sits half the width past the edge; for an edge of 200 and a width of 100
        // running right, the centre is 250.
        var origin = edge + ((towardLeft ? -width : width) / 2);
        // One bloom unit spans twice the half unit, so a width of 127.996 gives a scale of 1.
        var scale = width / 127.99600000000001d;

        // Floor light outside 0 to 1 is clamped, keeping brightness between 0.75 and 1.
        var brightness = BaseBrightness + (0.25d * Math.Clamp(floorLight, 0d, 1d));
        return new FloorBloom(Centre: origin, Scale: scale, Brightness: brightness);
        }

    /// <summary>Gets the horizontal extent on the floor of the cone turned by the given angle.</summary>
    /// <remarks>
    /// The centre ray and the two edge rays, leaning by <paramref name="spread"/>, are traced to the floor; an edge ray that never
    /// meets it is taken as <see cref="MissDistance"/> from the centre. When the centre ray misses, the footprint does not meet the floor.
    /// </remarks>
    public static ConeFootprint Footprint(double rotationDegrees, double spread, double floorY)
        {
        var radians = rotationDegrees * Math.PI / 180d;
        var sin = Math.Sin(radians);
        var cos = Math.Cos(radians);
        var centre = Strip(PivotX, 0d, sin, cos, floorY);
        if (centre is null)
            {
            // When the centre ray misses the floor the edges mean nothing, so an empty footprint
            // is returned.
            return new ConeFootprint(false, 0d, 0d);
            }

        // The edge rays start at 101 and 119, the lens centre plus and minus the beam's top half
        // width of 9.
        var left = Strip(101d, -spread, sin, cos, floorY) ?? centre.Value - MissDistance;
        var right = Strip(119d, spread, sin, cos, floorY) ?? centre.Value + MissDistance;
        // After a large turn the left ray may land right of the right ray, so the extent is
        // sorted.
        return new ConeFootprint(true, Math.Min(left, right), Math.Max(left, right));
        }

    /// <summary>
    /// Gets the x coordinate where a ray from <c>(x, </c><see cref="BeamTopY"/><c>)</c>, leaning by <c>side</c>, meets the floor once
    /// both are turned about the pivot, or <c>null</c> when the ray does not run down to it.
    /// </summary>
    private static double? Strip(double x, double side, double sin, double cos, double floorY)
        {
        var dx = x - PivotX;
        var lift = BeamTopY - PivotY;
        // Rotates the start point about the pivot by the given angle.
        var startX = PivotX + (dx * cos) - (lift * sin);
        var axial = PivotY + (dx * sin) + (lift * cos);

        var surface = (side * cos) - sin;
        var along = (side * sin) + cos;
        // A ray that runs level, upward or almost level would meet the floor far away or never, so
        // it counts as a miss.
        if (along <= MinimumAlong)
            {
            return null;
            }

        // The distance along the ray to the floor; the floor's x is then the start plus that
        // distance times the sideways share.
        var distance = (floorY - axial) / along;
        return startX + (distance * surface);
        }
    }

/// <summary>Where the pool of light on the floor is, how wide, and how bright.</summary>
/// <param name="Centre">The world x of the pool's centre.</param>
/// <param name="Scale">The pool's width in bloom units.</param>
/// <param name="Brightness">The pool's brightness.</param>
public readonly record struct FloorBloom(double Centre, double Scale, double Brightness);
