using System.Numerics;
using RALBENOR.Data.Enums;

namespace RALBENOR.Rendering.Stage.Visualiser;

/// <summary>
/// Where a grabbed point should sit for a pointer position (spec §The process — §Slide): on the plane
/// through it with the viewpoint's own normal, so the pixel under the cursor stays under it.
/// </summary>
public static class ScreenPlaneDrag
{
    /// <summary>What the pointer's ray is worth how nearly along the plane it runs: below this the plane is
    /// edge-on and there is no point under the pointer worth moving a fixture to.</summary>
    private const float GrazingOnTheScreen = 1e-5f;

    /// <summary>The normal of the plane a grab is held to at <paramref name="view"/>.</summary>
    public static Vector3 PlaneNormal(VisualiserViewpoint view) => view switch
    {
        VisualiserViewpoint.Plan or VisualiserViewpoint.Underside => Vector3.UnitY,
        VisualiserViewpoint.SideOn => Vector3.UnitX,
        _ => Vector3.UnitZ,
    };

    /// <summary>The spot for a pointer position in normalised device coordinates: the plane through
    /// <paramref name="grabbed"/> with the viewpoint's own normal.
    /// <paramref name="lastGood"/> where the pointer's ray misses it.</summary>
    public static Vector3 Point(ICamera camera, float aspect, VisualiserViewpoint view, Vector3 grabbed, Vector2 pointerNdc, Vector3 lastGood)
    {
        ArgumentNullException.ThrowIfNull(camera);
        var (origin, direction) = StageGeometry.ScreenRay(camera, aspect, pointerNdc);
        var meeting = Meet(origin, direction, view, grabbed);
        if (meeting is null)
        {
            // If the ray misses, the point stays where it last landed instead of jumping.
            return lastGood;
        }

        var met = meeting.Value;
        // A view that moves things on the floor's plane keeps the point's height. Other views
        // clamp Y at zero, so a drag can't take a fixture under the floor.
        return VisualiserViewpoints.MovesOnTheFloorsPlane(view)
            ? met
            : met with { Y = MathF.Max(met.Y, 0) }; // never below the floor
    }

    /// <summary>Where the ray meets the plane through <paramref name="through"/> with the viewpoint's own normal,
    /// or <c>null</c> where it runs along it, the meeting lies behind the ray, or the meeting is not finite.</summary>
    public static Vector3? Meet(Vector3 origin, Vector3 direction, VisualiserViewpoint view, Vector3 through)
    {
        var normal = PlaneNormal(view);
        var toward = Vector3.Dot(direction, normal);
        // Near zero the division below would blow up and throw the point far away, so an edge-on
        // plane gives no point.
        if (MathF.Abs(toward) < GrazingOnTheScreen)
        {
            return null; // the ray runs along the plane: there is no point under the pointer to move it to
        }

        // The ray parameter along direction, so the meeting is behind the origin when it is
        // negative.
        var distance = Vector3.Dot(through - origin, normal) / toward;
        if (distance < 0)
        {
            return null; // the plane is behind the ray
        }

        var met = origin + (direction * distance);
        // A NaN or infinite origin, direction or through point would pass into the result, so it
        // is turned down here.
        if (float.IsNaN(met.X) || float.IsNaN(met.Y) || float.IsNaN(met.Z)
            || float.IsInfinity(met.X) || float.IsInfinity(met.Y) || float.IsInfinity(met.Z))
        {
            return null; // a non-finite ray or plane gives no usable point
        }

        // The normal's axis is copied from through, so rounding in the intersection never pulls
        // the point off the grab plane.
        var point = view switch
        {
            VisualiserViewpoint.Plan or VisualiserViewpoint.Underside => met with { Y = through.Y },
            VisualiserViewpoint.SideOn => met with { X = through.X },
            _ => met with { Z = through.Z },
        };
        return point;
    }
}
