using System;
using Avalonia.Media;
using RALBENOR.Rendering.Stage;
using RALBENOR.Rendering.Stage.Profiles;

namespace RALBENOR.ObveZa;

/// <summary>
/// The projection, kept apart from the control it serves.
///
/// A renderer asks this class where the fixture's light falls and lets the
/// answer stand. The aiming is <see cref="MovingHeadRig"/>'s; the geometry
/// here is only the stage choosing where it stands.
/// </summary>
public static class StageProjection
{
    /// <summary>The angle each axis' byte spans, in the rig's own frame.</summary>
    public const double PanRangeDegrees = 540;
    public const double TiltRangeDegrees = 270;

    /// <summary>
    /// The distance the beam has to carry out to the floor, on the same unit
    /// as <see cref="StageFrame.BeamReach"/>.
    /// </summary>
    public const double FloorDistance = 107;

    /// <summary>
    /// How far from the fixture an open beam is drawn before it is shown
    /// dying away. Open beams have no length of their own, so the length is
    /// drawn rather than read off anything - but it has to end somewhere.
    /// </summary>
    public const double MaxBeamReach = 400;

    /// <summary>
    /// How far the beam must point toward the wall before it lands on the
    /// floor and makes a pool.
    /// </summary>
    private const double FriskLevel = 0.26750d;

    /// <summary>
    /// How far below level the beam may point with the lens still in view.
    /// </summary>
    private const double WashFloor = -0.05;

    // How much the upward part of the beam stretches the drawn head.
    private const double BeamToEllipse = 13d / 11d;

    public static StageFrame Project(StageLightState s)
    {
        var pan = PanTiltScale.ToDegrees(s.Pan / 255f, (float)PanRangeDegrees);
        var tilt = PanTiltScale.ToDegrees(s.Tilt / 255f, (float)TiltRangeDegrees);

        var aim = MovingHeadRig.Aim(pan, tilt);

        double sideways = aim.X;      // + to the right, seen from the audience
        // The rig's Y axis points toward the audience, so it is negated to make positive mean
        // downstage toward the wall.
        double downrange = -aim.Y;    // + away from the audience, towards the wall
        double upright = aim.Z;       // + up

        // A pool is drawn only when the beam points far enough toward the wall. Near level the
        // floor distance over downrange would blow up, and this threshold keeps that ratio
        // bounded.
        var reaches = downrange > FriskLevel;

        // How far along the floor the axis travels before it gets there.
        var floorReach = reaches ? FloorDistance / downrange : 0;

        // The beam's length across the stage: its sideways and downrange parts.
        var elevation = Math.Sqrt(sideways * sideways + downrange * downrange);

        // This is the distance along the whole axis to the floor, capped at MaxBeamReach. With
        // downrange 0.5 and elevation 0.6, it is 107 × 0.6 / 0.5 = 128.4.
        var reach = reaches
            ? Math.Min(MaxBeamReach, FloorDistance * elevation / downrange)
            : MaxBeamReach;

        // Three byte bands: 0 to 31 closed, 32 to 63 open, 64 to 255 strobe.
        var shutter = s.Shutter <= 31
            ? ShutterMode.Closed
            : s.Shutter <= 63 ? ShutterMode.Open : ShutterMode.Strobe;

        // The strobe band starts above 63 and runs from one to twenty flashes
        // a second across the rest of the byte.
        var strobe = shutter == ShutterMode.Strobe
            ? Lerp(1, 20, (s.Shutter - 63 - 1) / 191d)
            : 0;

        // BeamWidthScale divides by 0.514, so the default zoom's tangent is meant to give about 1.
        // PoolOffsetY is scaled by FloorScale so vertical travel reads smaller on screen.
        return new StageFrame(
            BeamAngleDegrees: Math.Atan2(sideways, downrange) * 180 / Math.PI,
            BeamLength: elevation,
            BeamReach: reach,
            HeadLength: Math.Sqrt(
                elevation * elevation
                + BeamToEllipse * BeamToEllipse
                  * upright * upright),
            Facing: Math.Max(0, upright),
            LensVisible: upright > WashFloor,
            YokeScaleX: Math.Abs(Math.Cos(pan * Math.PI / 180)),
            PoolVisible: reaches,
            FloorLight: Math.Max(0, downrange),
            PoolOffsetX: sideways * floorReach,
            PoolOffsetY: (upright * floorReach) * FloorScale,
            PoolScale: reaches ? 1 / downrange : 1,
            Colour: Color.FromRgb(s.Red, s.Green, s.Blue),
            Intensity: shutter == ShutterMode.Closed ? 0 : s.Dimmer / 255d,
            // The cone's half angle at the zoom this cue holds, scaled to the
            // default.
            BeamWidthScale: Math.Tan(
                FixtureBeam.BeamHalfAngleDegrees(
                    s.Zoom,
                    FixtureRangeDefaults.NarrowestBeamDegrees,
                    FixtureRangeDefaults.WidestBeamDegrees) * Math.PI / 180)
                / 0.514,
            Shutter: shutter,
            StrobeHz: strobe);
    }

    /// <summary>
    /// t is clamped, so a byte beyond the band's top still yields at most 20 Hz. Byte 64 gives t =
    /// 0, which is 1 Hz, and byte 255 gives t = 1, which is 20 Hz.
    /// </summary>
    private static double Lerp(double from, double to, double t) =>
        from + (to - from) * Math.Clamp(t, 0, 1);

    /// <summary>
    /// The share of the pool's upward offset that shows on screen.
    /// </summary>
    private const double FloorScale = 0.15;
}
