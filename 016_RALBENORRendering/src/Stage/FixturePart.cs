using System.Collections.Immutable;
using System.Numerics;

namespace RALBENOR.Rendering.Stage;

/// <summary>One selectable, joint-posed piece of a rigged fixture.</summary>
/// <param name="Name">The authoring node's name.</param>
/// <param name="Mesh">The part's geometry.</param>
/// <param name="Joint">Where the fixture states this part.</param>
/// <param name="Surface">How the renderer lights the part.</param>
/// <param name="Colour">Linear RGB surface colour, or <c>null</c> for neutral metal.</param>
/// <param name="EmissiveScale">Multiplier over the light-emitting colour; <c>1.0</c> by default.</param>
public sealed record FixturePart(
    string Name, MeshData Mesh, FixtureJoint Joint, FixtureSurface Surface, Vector3? Colour = null,
    float EmissiveScale = 1f)
{
    /// <summary>Whether the part emits its colour as a light, as well as showing it.</summary>
    public bool Emits => this.Surface is >= FixtureSurface.Lamp and <= FixtureSurface.Screen;
}
