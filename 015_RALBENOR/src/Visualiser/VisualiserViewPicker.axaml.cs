/*
 * Wires four named buttons so that each click asks the current view model to switch the visualiser
 * to a front, top, side or orbit viewpoint.
 */
using Avalonia.Controls;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Data.Enums;

namespace RALBENOR.Visualiser;

public sealed partial class VisualiserViewPicker : UserControl
{
    public VisualiserViewPicker()
    {
        // Markup must load first, because the buttons looked up below are created by it.
        InitializeComponent();
        FindControl<RalbenorButton>("ViewFront").Click += (_, _) => ViewModel?.ShowView(VisualiserViewpoint.FrontView);
        FindControl<RalbenorButton>("ViewTop").Click += (_, _) => ViewModel?.ShowView(VisualiserViewpoint.TopView);
        FindControl<RalbenorButton>("ViewSide").Click += (_, _) => ViewModel?.ShowView(VisualiserViewpoint.SideView);
        FindControl<RalbenorButton>("ViewOrbit").Click += (_, _) => ViewModel?.ShowView(VisualiserViewpoint.Orbit);
    }

    /// <summary>
    /// Read on every click, so a later DataContext change takes effect; any other DataContext type
    /// makes clicks do nothing.
    /// </summary>
    private VisualiserViewModel? ViewModel => DataContext as VisualiserViewModel;
}
