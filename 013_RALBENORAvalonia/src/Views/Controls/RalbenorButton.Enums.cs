/*
 * Two button enums. One says whether the button acts as a push button or a toggle. The other says
 * which of seven visual styles it takes.
 */
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Reactive;
using Avalonia.Threading;

namespace RALBENOR.Avalonia.Views.Controls;

public enum RalbenorButtonMode
{
    Button,
    Toggle,
}

public enum RalbenorButtonStyle
{
    Default,
    Action,
    Tile,
    Ghost,
    Dark,
    Blue,
    White,
}
