using Avalonia.Controls;
using RALBENOR.Utils;

namespace RALBENOR.Dialogs
{
    public partial class PreferencesDialog : Window, IAvaloniaDialogWindowSizeWorkaround
    {
    }
}
