/*
 * Visual variants for text blocks, including the Label and Body text roles.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;

namespace RALBENOR.Avalonia.Views.Controls;

public enum RalbenorTextBlockStyle
{
    Default,
    Outline,
    Transparent,
    Label,
    Body,
}
