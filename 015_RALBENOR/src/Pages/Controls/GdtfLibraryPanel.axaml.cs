/*
 * Avalonia user control whose constructor only builds its markup-defined visual tree.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System.Reactive.Linq;
using RALBENOR.Data.Models.Selection;
using RALBENOR.Data.Fixtures;

namespace RALBENOR.Pages.Controls;

public partial class GdtfLibraryPanel : UserControl
{
    public GdtfLibraryPanel()
    {
        // Loads the paired XAML; named child controls exist only after this call.
        InitializeComponent();
    }
}
