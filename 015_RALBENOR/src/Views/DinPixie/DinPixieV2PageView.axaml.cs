/*
 * Avalonia user control whose constructor only builds its markup-defined content, adding no
 * behaviour of its own.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;

namespace RALBENOR.Views.DinPixie
{
    public partial class DinPixieV2PageView : UserControl
    {
        public DinPixieV2PageView()
        {
            InitializeComponent();
        }
    }
}
