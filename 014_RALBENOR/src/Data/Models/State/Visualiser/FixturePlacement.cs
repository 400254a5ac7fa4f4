using System.Numerics;

namespace RALBENOR.Data.Models.State.Visualiser;

/// <summary>Immutable per-fixture placement record. Aimer position/rotation comes from the patch's DmxFixture.AimerData; the data layer just stores values.</summary>
/// <param name="TiltDegrees">For <see cref="FixtureMount.Gimbal"/> sits in the aimer chain (degrees); for all other mounts it's a fixed model rotation. Depth is handled by the renderer (body side-on).</param>
/// <param name="Clamp">Which end the earth clamp is attached on (<see cref="ClampTurn.None"/> = not turned). Drives the normal rotation direction. Orthogonal to TurnDegrees.</param>
/// <param name="LengthMetres">Linear-family fixtures only (CLS). Overrides CLS rig length. Null on point fixtures.</param>
/// <param name="TurnDegrees">Linear-family fixtures only (CLS). Rotates along the mount axis only; independent of Clamp.</param>
/// <param name="Shape">Linear-family fixtures only (CLS). Null on point fixtures.</param>
/// <param name="BeamDegrees">Point fixtures only. Overrides MSP-EX.BeamAngle in the renderer. Null on linear fixtures.</param>
public sealed record FixturePlacement(
    Guid FixtureId,
    Vector3 Position,
    float RotationDegrees,
    FixtureMount Mount,
    float TiltDegrees = 0f,
    ClampTurn? Clamp = null,
    float? LengthMetres = null,
    bool Locked = false,
    float TurnDegrees = 0f,
    StripShape? Shape = null,
    float? BeamDegrees = null);
