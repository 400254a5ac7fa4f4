using System.Numerics;

namespace RALBENOR.Data.Models.State.Visualiser;

/// <summary>
/// One straight segment of a truss rig.
/// </summary>
public sealed record TrussPiece(Guid Id, Vector3 Start, Vector3 End, string Profile, bool Locked = false);
