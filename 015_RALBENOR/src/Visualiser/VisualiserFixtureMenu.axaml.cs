using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace RALBENOR.Visualiser;

/// <summary>
/// Context menu for right-clicked fixtures in the Visualiser viewport.
/// Hosts per-fixture actions (Faders). Lives in its own
/// file as a <see cref="ContextMenu"/> subclass.
/// </summary>
public partial class VisualiserFixtureMenu : ContextMenu
{
	/// <summary>
	/// The Faders item binds here through $parent, passing its own DataContext as the parameter.
	/// </summary>
	public static readonly StyledProperty<ICommand?> OpenFadersCommandProperty =
		AvaloniaProperty.Register<VisualiserFixtureMenu, ICommand?>(nameof(OpenFadersCommand));

	public VisualiserFixtureMenu()
	{
		InitializeComponent();
	}

	/// <summary>
	/// Reuses ContextMenu's theme; otherwise styling looks for this subclass type and the menu
	/// draws unstyled.
	/// </summary>
	protected override Type StyleKeyOverride => typeof(ContextMenu);

	public ICommand? OpenFadersCommand
	{
		get => GetValue(OpenFadersCommandProperty);
		set => SetValue(OpenFadersCommandProperty, value);
	}
}
