using System;
using System.Collections.Immutable;
using System.Numerics;
using RALBENOR.Rendering.Stage.Gobos;

namespace RALBENOR.Rendering.Stage;

/// <summary>
/// Everything needed to draw one frame: the visible heads, the environment look and the set.
/// </summary>
public sealed record StageScene(
    ImmutableArray<StageFixture> Fixtures,
    StageLook Look,
    StageSet Set
)
{
    /// <summary>
    /// Scenes built without a set fall back to the shared Egg layout.
    /// </summary>
    public StageScene(ImmutableArray<StageFixture> fixtures, StageLook look) : this(fixtures, look, StageSet.Egg) { }

    /// <summary>Gobo source for the frame; null for none.</summary>
    public GoboSource? Gobos { init; get; }

    /// <summary>
    /// Stage cell lights. Each contributes one pool light.
    /// </summary>
    public ImmutableArray<CellLight> Cells { init; get; }
}

/// <summary>
/// One head as the renderer sees it: room-space geometry, the DMX-driven state and the posed
/// world transforms.
/// </summary>
public readonly record struct StageFixture(
    MovingHeadRig Rig,
    MovingHeadState State,
    MovingHeadPose Pose,
    bool Selected = false,
    bool Ghost = false,
    int FirstCell = 0,
    int CellCount = 0,
    bool InStepSet = false
)
{
    /// <summary>True when this fixture owns more than one cell.</summary>
    public bool IsMultiCell => CellCount > 1;

    /// <summary>World frame of a joint.</summary>
    public Matrix4x4 FrameOf(FixtureJoint joint) => joint switch
    {
        FixtureJoint.Yoke => Pose.Yoke,
        FixtureJoint.Head => Pose.Head,
        _ => Rig.Frame
    };
}

/// <summary>
/// The stage anatomy: truss, mounts, the floor half-size, decks and floors.
/// </summary>
public sealed record StageSet(
    ImmutableArray<TrussBlock> Truss,
    ImmutableArray<StageMount> Mounts,
    float FloorHalfSize
)
{
    /// <summary>
    /// One truss span from x = -3 to 3 at height 5, with a single mount at its centre. A half-size
    /// of 11 gives a floor 22 units across. The instance is shared by every scene built without a
    /// set.
    /// </summary>
    public static StageSet Egg { get; } = new(
        ImmutableArray.Create(new TrussBlock(new Vector3(-3f, 5f, 0f), new Vector3(3f, 5f, 0f))),
        ImmutableArray.Create(new StageMount(new Vector3(0f, 5f, 0f), 0f, TrussMountKind.GlamLink, false)),
        11f);

    public ImmutableArray<DeckBlock> Decks { init; get; } = ImmutableArray<DeckBlock>.Empty;
    public ImmutableArray<FloorBlock> Floors { init; get; } = ImmutableArray<FloorBlock>.Empty;
    public BlockModels Models { init; get; } = BlockModels.BuiltIn;

    /// <summary>
    /// Objects selected on the stage.
    /// </summary>
    public ImmutableArray<SelectedStageBlock> SelectedBlocks
    {
        get;
        // A default array is stored as empty, so IsBlockSelected and other readers never touch an
        // uninitialised array.
        init => field = value.IsDefault ? ImmutableArray<SelectedStageBlock>.Empty : value;
    } = ImmutableArray<SelectedStageBlock>.Empty;

    public bool IsBlockSelected(Visualiser.StageHitKind kind, int index)
    {
        // This is a linear search by value equality, so it costs O(n) per call when many blocks
        // are selected.
        return SelectedBlocks.AsSpan().Contains(new SelectedStageBlock(kind, index));
    }

    /// <summary>Phantom block; null for no phantom.</summary>
    public GhostBlock? Ghost { init; get; }

    /// <summary>Truss sections the current blocks dissolve into.</summary>
    public int TrussSectionCount
    {
        get
        {
            var total = 0;
            // Truss can still be a default array when the record is built positionally;
            // enumerating it would throw, so the count is 0.
            if (this.Truss.IsDefault) return total;
            // The count depends on the truss model's section length, so swapping Models changes
            // the result even when the blocks stay the same.
            var sectionLength = this.Models.Truss.SectionLength;
            foreach (var block in Truss) total += block.SectionCount(sectionLength);
            return total;
        }
    }
}
