/*
 * Named visual variants for the text box, covering border, color and size looks as well as V2 and
 * Inline.
 */
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Threading;

namespace RALBENOR.Avalonia.Views.Controls;

public enum RalbenorTextBoxStyle
{
    Default,
    Outline,
    Transparent,
    Borderless,
    Dark,
    White,
    Compact,
    V2,
    Inline,
}
