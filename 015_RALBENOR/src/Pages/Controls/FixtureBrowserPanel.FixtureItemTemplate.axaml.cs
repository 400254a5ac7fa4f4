/*
 * Builds in code the visual tree for one entry of the fixture browser list. Each entry is a
 * vertical stack holding a group header and a fixture row, both bound to the entry's data context.
 * The header shows only when IsGroupHeader is true. Labels, the selection manager and the
 * favourite command come instead from the DataContext of the element named "NodesListBox", found
 * through the passed name scope. Value converters are looked up as resources on the owner panel,
 * and header presses go to the owner's OnGroupHeaderPressed.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Xaml.Interactivity;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Behaviors;
using FaIcon = Projektanker.Icons.Avalonia.Icon;

namespace RALBENOR.Pages.Controls;

public partial class FixtureBrowserPanel : UserControl
{
	/// <summary>
	/// Holds only the Build factory, which keeps no state between calls.
	/// </summary>
	private static class FixtureItemTemplate
	{
		/// <summary>
		/// Returns a fresh tree on each call. The name scope is used both to resolve list-box
		/// bindings and to register the favourite button.
		/// </summary>
		public static Control Build(FixtureBrowserPanel owner, INameScope nameScope)
		{
			// Binds by element name to NodesListBox within nameScope, which the binding holds only
			// weakly. Paths starting with DataContext therefore read the list's view model rather
			// than the entry.
			Binding ListBoxBinding(string path) => new Binding(path)
			{
				ElementName = "NodesListBox",
				NameScope = new WeakReference<INameScope>(nameScope)
			};

			// Resolved once, at build time. If the key is missing or the resource is not an
			// IValueConverter, this yields null and the binding passes the raw value through.
			IValueConverter? Converter(string key) => owner.FindResource(key) as IValueConverter;

			var root = new StackPanel { Orientation = Orientation.Vertical };

			// Group header
			var header = new Grid
			{
				Margin = new Thickness(2, 2, 0, 6),
				Background = Brushes.Transparent,
				ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,*")
			};
			root.Children.Add(header);
			header.Bind(Visual.IsVisibleProperty, new Binding("IsGroupHeader"));
			// Registering for both Direct and Bubble makes the handler see presses on the header
			// itself and presses bubbling up from its children. The transparent background set
			// above lets clicks on the empty grid area register too.
			header.AddHandler(InputElement.PointerPressedEvent, owner.OnGroupHeaderPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);

			var headerLockIcon = new FaIcon
			{
				Margin = new Thickness(0, 0, 6, 0),
				VerticalAlignment = VerticalAlignment.Center,
				FontSize = 9
			};
			Grid.SetColumn(headerLockIcon, 0);
			header.Children.Add(headerLockIcon);
			headerLockIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Premium.Accent.Brush"));
			// The lock icon appears only for premium groups.
			headerLockIcon.Bind(Visual.IsVisibleProperty, new Binding("IsPremium"));
			headerLockIcon.Value = "fa-solid fa-lock";

			var standardTitle = new TextBlock
			{
				VerticalAlignment = VerticalAlignment.Center,
				FontSize = 10
			};
			Grid.SetColumn(standardTitle, 1);
			header.Children.Add(standardTitle);
			standardTitle.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("UiFont"));
			standardTitle.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Disabled.Brush"));
			// Both titles sit in column 1 with opposite IsPremium bindings, so only one of them is
			// visible at a time.
			standardTitle.Bind(Visual.IsVisibleProperty, new Binding("!IsPremium"));
			standardTitle.Bind(TextBlock.TextProperty, ListBoxBinding("DataContext.Labels.StandardGroupLabel"));

			var premiumTitle = new TextBlock
			{
				VerticalAlignment = VerticalAlignment.Center,
				FontSize = 10
			};
			Grid.SetColumn(premiumTitle, 1);
			header.Children.Add(premiumTitle);
			premiumTitle.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("UiFont"));
			premiumTitle.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Premium.Accent.Brush"));
			premiumTitle.Bind(Visual.IsVisibleProperty, new Binding("IsPremium"));
			premiumTitle.Bind(TextBlock.TextProperty, ListBoxBinding("DataContext.Labels.PremiumGroupLabel"));

			var countText = new TextBlock
			{
				Margin = new Thickness(8, 0, 0, 0),
				VerticalAlignment = VerticalAlignment.Center,
				FontSize = 10
			};
			Grid.SetColumn(countText, 2);
			header.Children.Add(countText);
			countText.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("UiFont"));
			countText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Tertiary.Brush"));
			countText.Bind(TextBlock.TextProperty, new Binding("CountLabel"));

			var rule = new Border
			{
				Height = 1,
				Margin = new Thickness(8, 1, 4, 0),
				VerticalAlignment = VerticalAlignment.Center
			};
			Grid.SetColumn(rule, 3);
			header.Children.Add(rule);
			// The star-sized last column makes this one-pixel line fill the width left over. Its
			// colour comes from the converter applied to IsPremium.
			rule.Bind(Border.BackgroundProperty, new Binding("IsPremium")
			{
				Converter = Converter("GroupHeaderRuleConverter")
			});

			// Fixture row
			var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
			root.Children.Add(row);
			// The cursor is derived from IsAvailable, so only available fixtures can show the hand
			// cursor, depending on what the converter returns.
			row.Bind(InputElement.CursorProperty, new Binding("IsAvailable")
			{
				Mode = BindingMode.OneWay,
				Converter = Converter("BoolToHandCursorConverter")
			});
			// OneTime means the tooltip is read once; later changes to ToolTip on the entry are
			// not reflected.
			row.Bind(ToolTip.TipProperty, new Binding("ToolTip") { Mode = BindingMode.OneTime });

			var mouseBehavior = new FixtureMouseBehavior();
			// The behaviour receives the shared selection manager from the list's view model
			// rather than from the entry.
			mouseBehavior.Bind(FixtureMouseBehavior.SelectionManagerProperty, ListBoxBinding("DataContext.SelectionContext.SelectionManager"));
			Interaction.GetBehaviors(row).Add(mouseBehavior);

			var listItem = new RalbenorListItem();
			Grid.SetColumn(listItem, 0);
			row.Children.Add(listItem);
			// TwoWay, so selecting the list item writes back to the entry's IsSelected as well as
			// reflecting it.
			listItem.Bind(RalbenorListItem.IsSelectedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
			listItem.Bind(Visual.OpacityProperty, new Binding("IsAvailable")
			{
				Mode = BindingMode.OneWay,
				Converter = Converter("LockedToOpacityConverter")
			});
			listItem.ShowContextMenu = false;
			listItem.Bind(RalbenorListItem.TextProperty, new Binding("Name") { Mode = BindingMode.OneTime });

			var actions = new StackPanel
			{
				HorizontalAlignment = HorizontalAlignment.Right,
				VerticalAlignment = VerticalAlignment.Center,
				Orientation = Orientation.Horizontal
			};
			// These controls render inside the list item through its Actions slot rather than in a
			// separate grid column.
			listItem.Actions = actions;

			var lockIcon = new FaIcon
			{
				Margin = new Thickness(0, 0, 8, 0),
				VerticalAlignment = VerticalAlignment.Center,
				FontSize = 10
			};
			actions.Children.Add(lockIcon);
			lockIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Premium.Accent.Brush"));
			// Shown only for unavailable fixtures, the opposite of what drives the cursor and
			// opacity above.
			lockIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsAvailable"));
			lockIcon.Value = "fa-solid fa-lock";

			var favouriteButton = new Button();
			actions.Children.Add(favouriteButton);
			AutomationProperties.SetAutomationId(favouriteButton, "FixtureLibrary.Favourite");
			favouriteButton.Name = "SetFavouriteButton";
			// Registered so the button can be found by name through the same scope the bindings
			// use.
			nameScope.Register("SetFavouriteButton", favouriteButton);
			favouriteButton.Width = 20;
			favouriteButton.Height = 20;
			favouriteButton.Margin = new Thickness(0, 0, 8, 0);
			favouriteButton.HorizontalAlignment = HorizontalAlignment.Right;
			favouriteButton.VerticalAlignment = VerticalAlignment.Center;
			favouriteButton.Background = Brushes.Transparent;
			favouriteButton.BorderBrush = Brushes.Transparent;
			favouriteButton.BorderThickness = new Thickness(0);
			favouriteButton.Bind(Button.CommandProperty, ListBoxBinding("DataContext.ToggleFavouriteCommand"));
			// An empty binding passes the entry itself, so the toggle command learns which fixture
			// to change.
			favouriteButton.Bind(Button.CommandParameterProperty, new Binding());
			favouriteButton.Foreground = Brushes.White;
			favouriteButton.Bind(Visual.IsVisibleProperty, new Binding("CanBeFavourite"));
			// This style and the next keep the template's presenter transparent on hover and
			// press, so only the star glyph is visible.
			favouriteButton.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
			{
				Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) }
			});
			favouriteButton.Styles.Add(new Style(x => x.OfType<Button>().Class(":pressed").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
			{
				Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) }
			});

			var starGrid = new Grid();
			favouriteButton.Content = starGrid;

			// The empty and full stars overlap in one grid cell; IsFavourite decides which of them
			// is visible.
			var emptyStar = new FaIcon { FontSize = 12 };
			starGrid.Children.Add(emptyStar);
			emptyStar.Bind(Visual.IsVisibleProperty, new Binding("!IsFavourite"));
			emptyStar.Value = "fa-regular fa-star";

			var fullStar = new FaIcon
			{
				FontSize = 12,
				Foreground = Brushes.White
			};
			starGrid.Children.Add(fullStar);
			fullStar.Bind(Visual.IsVisibleProperty, new Binding("IsFavourite"));
			fullStar.Value = "fa-solid fa-star";

			var buttons = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Spacing = 4
			};
			// These buttons sit in the Auto column to the right of the list item.
			Grid.SetColumn(buttons, 1);
			row.Children.Add(buttons);

			var configureButton = new RalbenorButton();
			buttons.Children.Add(configureButton);
			AutomationProperties.SetAutomationId(configureButton, "FixtureLibrary.Configure");
			configureButton.Classes.Add("sm");
			configureButton.Classes.Add("square");
			configureButton.VerticalAlignment = VerticalAlignment.Center;
			configureButton.Bind(RalbenorButton.CommandProperty, new Binding("ConfigureCommand") { Mode = BindingMode.OneTime });
			configureButton.Icon = "fa-solid fa-gear";
			// The double negation turns the command reference into a bool, so the button shows
			// only when ConfigureCommand is non-null. With OneTime this is checked once, when the
			// entry binds.
			configureButton.Bind(Visual.IsVisibleProperty, new Binding("!!ConfigureCommand") { Mode = BindingMode.OneTime });

			var editButton = new RalbenorButton();
			buttons.Children.Add(editButton);
			AutomationProperties.SetAutomationId(editButton, "FixtureLibrary.Edit");
			editButton.Classes.Add("sm");
			editButton.Classes.Add("square");
			editButton.VerticalAlignment = VerticalAlignment.Center;
			editButton.Bind(RalbenorButton.CommandProperty, new Binding("EditCommand") { Mode = BindingMode.OneTime });
			editButton.Icon = "fa-solid fa-pen";
			// Same pattern as the configure button: visible only when EditCommand exists at bind
			// time.
			editButton.Bind(Visual.IsVisibleProperty, new Binding("!!EditCommand") { Mode = BindingMode.OneTime });

			var deleteButton = new RalbenorButton();
			buttons.Children.Add(deleteButton);
			AutomationProperties.SetAutomationId(deleteButton, "FixtureLibrary.Delete");
			deleteButton.Classes.Add("sm");
			deleteButton.Classes.Add("square");
			// Adds the danger class on top of the shared sm and square classes used by the other
			// two buttons.
			deleteButton.Classes.Add("danger");
			deleteButton.VerticalAlignment = VerticalAlignment.Center;
			deleteButton.Bind(RalbenorButton.CommandProperty, new Binding("DeleteCommand") { Mode = BindingMode.OneTime });
			deleteButton.Icon = "fa-solid fa-trash-can";
			deleteButton.Bind(Visual.IsVisibleProperty, new Binding("!!DeleteCommand") { Mode = BindingMode.OneTime });

			return root;
		}
	}
}
