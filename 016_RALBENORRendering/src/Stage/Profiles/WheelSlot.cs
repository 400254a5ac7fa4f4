/*
 * Describes one wheel position: colour, optional split colour, image and facet count.
 */
using System.Numerics;

namespace RALBENOR.Rendering.Stage.Profiles;

public sealed record WheelSlot(
    int Number,
    string Name,
    bool IsOpen,
    Vector3 Rgb,
    Vector3? SplitRgb,
    byte[]? Image,
    int Facets);
