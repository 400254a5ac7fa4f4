/*
 * An Avalonia user control whose Steps collection is a styled property, so markup can bind or
 * style any enumerable onto it.
 */
using System.Collections;
using Avalonia;
using Avalonia.Controls;

namespace RALBENOR.Views.Firmware;

public partial class StepListView : UserControl
{
    /// <summary>
    /// The default value is null, and any non-generic IEnumerable is accepted.
    /// </summary>
    public static readonly StyledProperty<IEnumerable?> StepsProperty =
        AvaloniaProperty.Register<StepListView, IEnumerable?>(nameof(Steps));

    public StepListView()
    {
        InitializeComponent();
    }

    public IEnumerable? Steps
    {
        get => GetValue(StepsProperty);
        set => SetValue(StepsProperty, value);
    }
}
