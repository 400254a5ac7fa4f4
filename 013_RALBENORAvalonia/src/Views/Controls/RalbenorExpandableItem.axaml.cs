/*
 * Toggles an item with a header and content: once the template is applied, a left click on its
 * Border named PART_Header flips IsExpanded, and each change redraws the control. The control
 * itself never reads the chevron and Tag values; they are plain styled properties.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace RALBENOR.Avalonia.Views.Controls;

[ExcludeFromCodeCoverage]
public class RalbenorExpandableItem : HeaderedContentControl {
	/// <summary>
	/// IsExpanded defaults to false, so items start collapsed until set or clicked.
	/// </summary>
	public static readonly StyledProperty<bool> IsExpandedProperty =
		AvaloniaProperty.Register<RalbenorExpandableItem, bool>(nameof(IsExpanded));

	public static readonly StyledProperty<string> ChevronExpandedProperty =
		AvaloniaProperty.Register<RalbenorExpandableItem, string>(nameof(ChevronExpanded), "fa-solid fa-chevron-down");

	public static readonly StyledProperty<string> ChevronCollapsedProperty =
		AvaloniaProperty.Register<RalbenorExpandableItem, string>(nameof(ChevronCollapsed), "fa-solid fa-chevron-right");

	public static readonly StyledProperty<string> TagProperty =
		AvaloniaProperty.Register<RalbenorExpandableItem, string>(nameof(Tag));

	public bool IsExpanded {
		get => GetValue(IsExpandedProperty);
		set => SetValue(IsExpandedProperty, value);
	}

	public string ChevronExpanded {
		get => GetValue(ChevronExpandedProperty);
		set => SetValue(ChevronExpandedProperty, value);
	}

	public string ChevronCollapsed {
		get => GetValue(ChevronCollapsedProperty);
		set => SetValue(ChevronCollapsedProperty, value);
	}

	public string Tag {
		get => GetValue(TagProperty);
		set => SetValue(TagProperty, value);
	}

	/// <summary>
	/// With AffectsRender, every change to IsExpanded invalidates the visual, so a redraw shows the
	/// new state.
	/// </summary>
	static RalbenorExpandableItem() {
		AffectsRender<RalbenorExpandableItem>(IsExpandedProperty);
	}

	protected override void OnApplyTemplate(TemplateAppliedEventArgs e) {
		base.OnApplyTemplate(e);
		Border? header = e.NameScope.Find<Border>("PART_Header");
		// If the template has no such Border, clicks do nothing and IsExpanded changes only
		// through code or binding.
		if (header != null) {
			header.PointerPressed += OnHeaderPointerPressed;
		}
	}

	private void OnHeaderPointerPressed(object? sender, PointerPressedEventArgs e) {
		// A press with any other button returns without marking the event handled, so it keeps
		// routing to ancestors.
		if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) {
			return;
		}

		IsExpanded = !IsExpanded;
		// Marking the press handled stops it from bubbling on, so an enclosing item of the same
		// kind does not toggle as well.
		e.Handled = true;
	}
}
