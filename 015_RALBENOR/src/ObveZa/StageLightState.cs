using System;
using System.Numerics;
using RALBENOR.Rendering.Stage;
using RALBENOR.Rendering.Stage.Profiles;

namespace RALBENOR.ObveZa;

/// <summary>
/// A moving head's state read where the eye is.
///
/// A console knows what it transmits: DMX levels and nothing else. The stage
/// needs a light value - a colour and an intensity - and that conversion is a
/// claim about the projection, so it lives with the claim rather than in the
/// console.
///
/// <para><b>Colour space.</b>
/// sRGB-to-linear is applied once, in <see cref="ToHeadState"/>.
/// <see cref="StageFrame.Colour"/> stays sRGB bytes for the preview.</para>
/// </summary>
public readonly record struct StageLightState(
    byte Pan,
    byte Tilt,
    byte Dimmer,
    byte Red,
    byte Green,
    byte Blue,
    byte Zoom,
    byte Shutter)
{
    /// <summary>
    /// The rig at rest: shutter open, full dimmer, warm white, an
    /// open-but-not-wide beam. The front of house stage idles on
    /// <see cref="StageIdleSwing.Rest"/>, which is built from this.
    /// </summary>
    public static StageLightState Home { get; } =
        new(128, 128, 255, 255, 241, 218, 128, 47);

    public MovingHeadState ToHeadState()
    {
        // Pan and tilt spans here must match StageProjection's PanRangeDegrees and
        // TiltRangeDegrees, or the head and the drawn frame will point different ways.
        var pan = PanTiltScale.ToDegrees(Pan / 255f, 540f);
        var tilt = PanTiltScale.ToDegrees(Tilt / 255f, 270f);
        var shade = new Vector3(Linear(Red), Linear(Green), Linear(Blue));

        // Shutter bytes 0 to 31 are the closed band, so the dimmer is ignored there.
        // StageProjection uses the same threshold for ShutterMode.Closed, and the two must stay in
        // step.
        var intensity = Shutter <= 31 ? 0f : Dimmer / 255f;

        var beam = BeamLook.Plain(FixtureBeam.BeamHalfAngleDegrees(
            Zoom,
            FixtureRangeDefaults.NarrowestBeamDegrees,
            FixtureRangeDefaults.WidestBeamDegrees));

        return new MovingHeadState(pan, tilt, shade, intensity, beam);
    }

    /// <summary>
    /// An sRGB byte as linear light.
    /// </summary>
    private static float Linear(byte c)
    {
        var a = c / 255d;
        // The piecewise sRGB decode: a linear segment below 0.04045 and a 2.4 power curve above
        // it. Byte 128 gives about 0.216 and byte 255 gives 1.
        return (float)(a <= 0.04045 ? a / 12.92 : Math.Pow((a + 0.055) / 1.055, 2.4));
    }
}
