using Avalonia.Media;

namespace RALBENOR.ObveZa;

/// <summary>
/// What the front-of-house stage draws for one cue, in screen units.
///
/// This is the scene in a shape anyone can read without looking at a shader.
/// A renderer takes one of these and paints it; nothing downstream has to
/// know DMX or <see cref="RALBENOR.Rendering.Stage.MovingHeadRig.Aim"/> did the
/// projecting.
///
/// <para>
/// Comparing two <see cref="StageFrame"/> values is the cheapest test there
/// is, and it catches a wrong direction or a flipped tilt long before
/// anything is drawn.
/// </para>
/// </summary>
public readonly record struct StageFrame(
    double BeamAngleDegrees,

    double BeamLength,

    /// <summary>
    /// How far the beam carries along the floor, in the same units as
    /// <see cref="BeamLength"/>, capped at the stage's longest drawn beam.
    /// </summary>
    double BeamReach,

    double HeadLength,
    double Facing,
    bool LensVisible,
    double YokeScaleX,
    bool PoolVisible,
    /// <summary>
    /// How strong to light the backdrop where it meets the floor: zero when
    /// the beam points away from the wall, rising toward one as it points
    /// straight at it.
    /// </summary>
    double FloorLight,
    /// <summary>
    /// Where the pool sits toward screen right, as a fraction of the room.
    /// </summary>
    double PoolOffsetX,

    /// <summary>
    /// How far up the screen the pool sits, following the beam's upward
    /// component.
    /// </summary>
    double PoolOffsetY,

    /// <summary>
    /// The ellipse's own size, for the skew it carries once it leaves the
    /// middle of the cyc.
    /// </summary>
    double PoolScale,

    Color Colour,
    double Intensity,

    /// <summary>
    /// How wide a cone this beam should display, relative to the fixture's
    /// default: the tangent of the half angle at this cue's zoom over that of
    /// the default.
    /// </summary>
    double BeamWidthScale,

    /// <summary>
    /// The shutter region this cue's shutter byte decoded to. The preview shows
    /// strobe physically rather than nominally.
    /// </summary>
    ShutterMode Shutter,

    /// <summary>
    /// The strobe rate in Hz this cue's shutter byte decodes to, or zero
    /// when it is not strobing. Runs from one at the bottom of the strobe band
    /// to twenty at its top.
    /// </summary>
    double StrobeHz);
