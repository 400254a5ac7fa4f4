/*
 * Visual variants for the numeric up-down control: default, outline, action, or borderless.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;

namespace RALBENOR.Avalonia.Views.Controls;

public enum RalbenorNumericUpDownStyle
{
    Default,
    Outline,
    Action,
    Borderless
}
