using RALBENOR.Rendering.Stage.Visualiser;

namespace RALBENOR.Rendering.Stage;

// What the user has highlighted in the stage view: the kind of block that was hit and its index.
public readonly record struct SelectedStageBlock(StageHitKind Kind, int Index);
