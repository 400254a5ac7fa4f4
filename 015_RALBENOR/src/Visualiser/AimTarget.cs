using RALBENOR.Rendering.Stage;
using RALBENOR.Rendering.Stage.Profiles;

namespace RALBENOR.Visualiser;

/// <summary>
/// Per-fixture snapshot of the three things the aim solver needs to
/// compute aim goals: the rig geometry, the fixture's capability
/// profile, and the renderer's current output.
/// </summary>
public readonly record struct AimTarget(
    Guid FixtureId,
    MovingHeadRig Rig,
    FixtureProfile Profile,
    MovingHeadState Current);
