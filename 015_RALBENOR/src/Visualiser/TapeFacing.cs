using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using RALBENOR.Data.Models.State.Visualiser;
using RALBENOR.Data.Services;

namespace RALBENOR.Visualiser;

/// <summary>
/// Sides the tape can face.
/// </summary>
public enum TapeFacing
{
    Audience,
    Up,
    Down,
    Back
}
