/*
 * String constant naming the one truss profile defined here.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace RALBENOR.Visualiser;

public static class TrussProfiles
{
    public const string Box290 = "box290";
}
