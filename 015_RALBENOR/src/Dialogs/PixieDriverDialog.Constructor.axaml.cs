/*
 * Partial dialog window for PixieDriverDialogViewModel whose constructor only loads its Avalonia
 * markup via InitializeComponent.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.ReactiveUI;
using RALBENOR.ViewModels;
using ReactiveUI;

namespace RALBENOR.Dialogs
{
    public partial class PixieDriverDialog : ReactiveWindow<PixieDriverDialogViewModel>, RALBENOR.Utils.IAvaloniaDialogWindowSizeWorkaround
    {
        public PixieDriverDialog()
        {
            this.InitializeComponent();
        }
    }
}
