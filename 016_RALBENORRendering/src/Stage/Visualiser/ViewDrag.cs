using System;
using System.Numerics;
using RALBENOR.Data.Enums;

namespace RALBENOR.Rendering.Stage.Visualiser;

/// <summary>
/// A drag that moves a block through the viewer's frame of reference, along the view's own third axis with shift held and across the view's plane without
/// </summary>
/// <remarks>Without shift the block slides across the plane at the depth it was grabbed at; with shift it moves along the view's third axis instead. Switching between the two keeps the movement made so far.</remarks>
public sealed class ViewDrag
{
    private const float FramePlaneOffset = 0.01f;

    private readonly ICamera camera;
    private readonly float aspect;
    private readonly Vector3 grabbed;

    private bool shifted;
    private Vector3 shiftOrigin;
    private Vector2 shiftPointer;
    private Vector2 lastPointer;
    private Vector3 planeOrigin;
    private Vector3 planePoint;
    private float reach;
    private readonly float lowest;

    public ViewDrag(ICamera camera, float aspect, VisualiserViewpoint view, Vector3 grabbed, Vector2 pressNdc, float? lowest = null)
    {
        this.camera = camera ?? throw new ArgumentNullException(nameof(camera));
        this.aspect = aspect;
        View = view;
        this.grabbed = grabbed;
        // The stored floor is the lowest Y offset, negated and capped at 0, so a drag may never
        // lift the floor above the start; with no value the grabbed height is used, letting the
        // block drop to Y 0.
        this.lowest = MathF.Min(-(lowest ?? grabbed.Y), 0f);
        // Both pointers start at the press so the first shift measures from where the drag began.
        shiftPointer = lastPointer = pressNdc;
        planeOrigin = planePoint = ScreenPlaneDrag.Point(camera, aspect, view, grabbed, pressNdc, grabbed);
    }

    /// <summary>The frame the block is dragged in</summary>
    public VisualiserViewpoint View { get; }

    /// <summary>Where the block now is, the frame movement added to where it was grabbed</summary>
    public Vector3 Point => grabbed + Delta;

    /// <summary>How far the block has moved from where it was grabbed</summary>
    public Vector3 Delta { get; private set; }

    /// <summary>How far along the view's third axis the block has been moved since shift was last pressed, or nothing while shift is not held</summary>
    public float? ShiftDistance => shifted ? Vector3.Dot(Delta - shiftOrigin, ThirdDirectionUp(View)) : null;

    /// <summary>Update the movement for the pointer's new position, switching axes when shift is pressed or released</summary>
    public void MoveTo(Vector2 pointerNdc, bool shift)
    {
        if (shift != shifted)
            Switch(shift);

        Vector3 step;
        if (shift)
        {
            // Only vertical pointer movement counts along the third axis, scaled by the reach
            // measured when shift went down.
            step = shiftOrigin + ThirdDirectionUp(View) * ((pointerNdc.Y - shiftPointer.Y) * reach);
        }
        else
        {
            // The plane runs through the block's position at the last shift switch, and the
            // previous point is passed on as the fallback.
            planePoint = ScreenPlaneDrag.Point(camera, aspect, View, grabbed + shiftOrigin, pointerNdc, planePoint);
            step = shiftOrigin + (planePoint - planeOrigin);
        }

        // Applied after both branches, so neither axis can carry the block below the floor offset.
        step.Y = MathF.Max(step.Y, lowest);
        Delta = step;
        lastPointer = pointerNdc;
    }

    /// <summary>Which way along the view's third axis is positive</summary>
    public static Vector3 ThirdDirectionUp(VisualiserViewpoint view) => view switch
    {
        _ when VisualiserViewpoints.MovesOnTheFloorsPlane(view) => Vector3.UnitY,
        VisualiserViewpoint.Top => -Vector3.UnitZ,
        VisualiserViewpoint.Right => -Vector3.UnitX,
        _ => throw new ArgumentOutOfRangeException(nameof(view), view, null)
    };

    /// <summary>Whether a movement has any part along the view's third axis</summary>
    public static bool MovedAlongThirdDirection(VisualiserViewpoint view, Vector3 delta) =>
        Vector3.Dot(delta, ThirdDirectionUp(view)) != 0;

    private void Switch(bool shift)
    {
        shifted = shift;
        // The movement so far becomes the base for the new mode, so switching never jumps the
        // block.
        shiftOrigin = Delta;
        shiftPointer = lastPointer;

        var point = grabbed + shiftOrigin;
        if (shift)
        {
            // If the reach cannot be measured the last one is kept; before any successful measure
            // that is 0 and shifting moves nothing.
            reach = ShiftReach(point, shiftPointer) ?? reach;
            return;
        }

        // releasing shift starts the plane drag afresh from where the block now is, so the movement
        // made along the third axis is kept
        planeOrigin = planePoint = ScreenPlaneDrag.Point(camera, aspect, View, point, shiftPointer, point);
    }

    /// <summary>How far, per unit of vertical pointer movement in device coordinates, the block moves along the view's third axis at the depth where it is held</summary>
    /// <remarks>Casts rays a little above and below the pointer, meets each with the view's plane through the block, and divides the distance between the two points by the pointer distance between the rays. Where either ray misses, or the result is not finite, nothing is returned.</remarks>
    private float? ShiftReach(Vector3 point, Vector2 pointerNdc)
    {
        var (upOrigin, upDirection) = StageGeometry.ScreenRay(camera, aspect, pointerNdc + new Vector2(0, FramePlaneOffset));
        var (downOrigin, downDirection) = StageGeometry.ScreenRay(camera, aspect, pointerNdc - new Vector2(0, FramePlaneOffset));

        if (ScreenPlaneDrag.Meet(upOrigin, upDirection, View, point) is not { } above
            || ScreenPlaneDrag.Meet(downOrigin, downDirection, View, point) is not { } below)
            return null;

        // The two rays are two offsets apart in device units, so the world distance over 0.02
        // gives movement per device unit.
        var reach = Vector3.Distance(above, below) / (FramePlaneOffset * 2);

        return float.IsFinite(reach) ? reach : null;
    }
}
