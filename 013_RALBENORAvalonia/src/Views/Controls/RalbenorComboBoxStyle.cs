/*
 * Named visual variants for the combo box, from Default through Compact to SettingInputBlock.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.VisualTree;

namespace RALBENOR.Avalonia.Views.Controls;

public enum RalbenorComboBoxStyle
{
    Default,
    Outline,
    Transparent,
    Borderless,
    Minimal,
    Compact,
    SettingInputBlock
}
