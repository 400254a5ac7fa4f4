/*
 * Avalonia user control code-behind whose constructor only builds its XAML-declared content
 * through InitializeComponent.
 */
using System.Reactive.Disposables;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;

namespace RALBENOR.Pages.Controls;

public partial class FixtureInformationPanel : UserControl
{
    public FixtureInformationPanel()
    {
        InitializeComponent();
    }
}
