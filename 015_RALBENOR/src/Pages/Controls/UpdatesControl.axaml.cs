/*
 * Avalonia user control whose code only loads the layout declared in its paired markup.
 */
using Avalonia;
using Avalonia.Controls;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using RALBENOR.Utils;

namespace RALBENOR.Pages.Controls;

public partial class UpdatesControl : UserControl
{
    public UpdatesControl()
    {
        // Builds the controls from the markup; without this call the control shows nothing.
        InitializeComponent();
    }

}
