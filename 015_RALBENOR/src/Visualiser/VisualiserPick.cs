using System.Collections.Immutable;
using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using RALBENOR.Data.Models.State.Visualiser;
using RALBENOR.Data.Services;
using RALBENOR.Data.Fixtures;

namespace RALBENOR.Visualiser;

/// <summary>
/// What a click landed on: a fixture, a build piece, or nothing.
/// </summary>
public enum VisualiserPick
{
    Fixture,
    Box,
    Empty,
    Click
}
