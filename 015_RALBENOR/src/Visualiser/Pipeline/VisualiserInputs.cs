using System.Collections.Immutable;
using RALBENOR.Data.Enums;
using RALBENOR.Rendering.Stage;
using RALBENOR.Rendering.Stage.Gobos;
using RALBENOR.Rendering.Stage.Visualiser;

namespace RALBENOR.Visualiser.Pipeline;

/// <summary>
/// Immutable snapshot of everything the visualiser reads for one frame,
/// identified by its <see cref="Version"/>.
/// <para>
/// <see cref="GhostOf"/>, <see cref="Selected"/> and <see cref="InStepSet"/>
/// hold one entry per rig.
/// </para>
/// </summary>
public sealed record VisualiserInputs(
    long Version,
    VisualiserFrameMapper Mapper,
    ImmutableArray<MovingHeadRig> Rigs,
    ImmutableArray<int> GhostOf,
    ImmutableArray<bool> Selected,
    ImmutableArray<bool> InStepSet,
    StageLook Look,
    StageSet Set,
    GoboSource Gobos,
    OrbitCamera Camera,
    VisualiserViewpoint Viewpoint,
    ImmutableArray<float?> RiggedBeams);
