/*
 * Subclasses RadioButton unchanged, giving styles a separate type to select.
 */
using Avalonia.Controls;

namespace RALBENOR.Avalonia.Views.Controls;

public class RalbenorRadioButton : RadioButton
{
}
