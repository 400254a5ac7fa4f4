using Avalonia.Controls;

namespace RALBENOR.Dialogs;

/// <summary>
/// Modal list shown on the way out of Edit mode. Lists every device with
/// draft pending and asks Keep or Discard per row.
/// </summary>
public partial class EditModeExitDialog : Window
{
}
