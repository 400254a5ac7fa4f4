using System.Numerics;
using RALBENOR.Rendering.Stage.Visualiser;

namespace RALBENOR.Visualiser;

/// <summary>Where a freshly dropped fixture lands: its world position plus how it is held and what
/// it is handed to.</summary>
public readonly record struct FixtureLanding(Vector3 Position, BlockMountKind Mount, Guid? Block);
