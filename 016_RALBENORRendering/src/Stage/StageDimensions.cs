using System.Numerics;

namespace RALBENOR.Rendering.Stage;

/// <summary>
///     The rendered extents of the visualiser's stage props — the one place a prop's
///     visible size is decided, so a renderer and the pick-test for that prop cannot
///     drift apart.
/// </summary>
/// <remarks>
///     Lengths are metres, for plausible scale in a 3D view.
/// </remarks>
public static class StageDimensions
{
    /// <summary>Drop, in metres, from a truss block's rig point to its bar.</summary>
    public const float TrussHeight = 2.9f;

    /// <summary>Half the breadth, in metres, every truss block and its posts span.</summary>
    public const float TrussHalfWidth = 1.2f;

    /// <summary>Length, in metres, of one truss section along its own run.</summary>
    public const float TrussSectionLength = 2.4f;

    /// <summary>Inset, in metres, each truss's span starts and ends past its own rig point.</summary>
    public const float TrussEndMargin = 0.6f;

    /// <summary>Half the depth, in metres, each truss section spans across its own run.</summary>
    public const float TrussHalfDepth = 0.1f;

    /// <summary>Thickness, in metres, of a truss bar.</summary>
    public const float RailThickness = 0.03f;

    /// <summary>Along-truss span, in metres, of one automatic-layout row of heads.</summary>
    public const float AutoLayoutRowHalfWidth = 6f;

    /// <summary>Depth, in metres, of an automatic-layout row over the truss's own rig plane.</summary>
    public const float RigDepth = 0f;

    /// <summary>Depth step, in metres, between successive automatic-layout rows.</summary>
    public const float AutoLayoutRowDepthStep = 1.5f;

    /// <summary>Drop, in metres, from a fixture rig's origin to where its mount ends.</summary>
    public const float MountBottom = 2.7f;

    /// <summary>Height, in metres, of a fixture's pan collar over the rig.</summary>
    public const float YokeCollarHeight = 0.03f;

    /// <summary>Gap, in metres, between a fixture's pan collar and its head yoke.</summary>
    public const float HeadYokeGap = 0.022f;

    /// <summary>Drop, in metres, from a fixture rig's origin to where the head yoke meets the fork.</summary>
    public const float YokeDrop = 0.557f;

    /// <summary>Length, in metres, of each yoke arm.</summary>
    public const float YokeHalfWidth = 0.375f;

    /// <summary>Thickness, in metres, of one yoke arm.</summary>
    public const float YokeArmThickness = 0.07f;

    /// <summary>Thickness, in metres, of the yoke's own horizontal bar.</summary>
    public const float YokeBarThickness = 0.065f;

    /// <summary>Half the yoke's depth across its own arm run.</summary>
    public const float YokeHalfDepth = 0.12f;

    /// <summary>Height, in metres, of the yoke's underside over the rig point.</summary>
    public const float YokeBottom = 0.677f;

    /// <summary>Radius, in metres, of the fixed body's aim joint.</summary>
    public const float HeadRadius = 0.26f;

    /// <summary>Body-local length, in metres, of the fixed lamp front.</summary>
    public const float HeadFrontLength = 0.38f;

    /// <summary>Radius, in metres, of the arc the head sweeps around its tilt joint.</summary>
    public const float HeadSwingRadius = 0.44f;

    /// <summary>Radius, in metres, of the disc where the beam leaves a head.</summary>
    public const float LensRadius = 0.18f;

    /// <summary>Thickness, in metres, of the rim seated around the lens.</summary>
    public const float LensRimDepth = 0.025f;

    /// <summary>Radius, in metres, of the clear disc inside the lens's rim.</summary>
    public const float LensFaceRadius = 0.15f;

    /// <summary>Depth, in metres, the beam mesh's front face sits inside the rim's front plane.</summary>
    public const float LensRecess = 0.015f;

    /// <summary>Radius, in metres, of a head's own clear core through the beam's centreline.</summary>
    public const float LensCoreRadius = 0.07f;

    /// <summary>Half the floor's side, in metres.</summary>
    public const float FloorHalfSize = 20f;

    /// <summary>Margin, in metres, the floor extends past a set's own extents.</summary>
    public const float FloorMargin = 10f;

    /// <summary>Depth, in metres, of the backdrop wall.</summary>
    public const float BackdropDepth = -8f;

    /// <summary>Full height, in metres, of the backdrop wall above its own floor line.</summary>
    public const float BackdropHeight = 20f;

    /// <summary>How far, in metres, a beam reads from its lens.</summary>
    public const float BeamReach = 30f;

    /// <returns>
    ///     The fixed rig a placed fixture's own pan/tilt pose composes, hung under
    ///     <paramref name="truss"/>.
    /// </returns>
    public static MovingHeadRig Rig(Vector3 truss) =>
        new(new Vector3(truss.X, MountBottom, truss.Z),
            FixtureModel.BuiltInSpot,
            (float)MovingHeadFixtureCatalogue.GenericSpot.PanRangeDegrees,
            MovingHeadFixtureCatalogue.GenericSpot.PanReversed,
            (float)MovingHeadFixtureCatalogue.GenericSpot.TiltRangeDegrees);

    /// <summary>
    /// Built once when the type initialises: a rig hung at the origin, so X and Z are 0 and the
    /// height is MountBottom (2.7 m). Rig always puts the height at MountBottom and ignores the
    /// truss's Y. The pan and tilt ranges come from the catalogue's generic spot as floats, so the
    /// default rig reads the same as a rig placed anywhere else.
    /// </summary>
    public static MovingHeadRig DefaultRig { get; } = Rig(Vector3.Zero);
}
