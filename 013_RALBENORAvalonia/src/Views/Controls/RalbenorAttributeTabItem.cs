/*
 * Stores a tab's display data as styled properties and mirrors selection, position, custom colour,
 * availability and chip presence into pseudo-classes for styles to match. Pseudo-classes are
 * recomputed when the template is applied and again when a watched property changes. An
 * availability change also asks the nearest RalbenorAttributeTabControl ancestor to update
 * availability. Pointer presses and Enter/Space go through SelectFromUser, which finds the nearest
 * tab control up the Parent chain and lets it select this item. ":not-on-selection" is set only
 * from outside through SetNotOnSelection.
 */
using System;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace RALBENOR.Avalonia.Views.Controls;

/// <summary>
/// Single tab inside <see cref="RalbenorAttributeTabControl"/>. Carries an icon, optional count,
/// optional chip, selected-state colour, availability and an optional trailing toggle.
/// </summary>
[PseudoClasses(":selected", ":first", ":last", ":custom-color", ":unavailable",
               ":not-on-selection", ":chip")]
public class RalbenorAttributeTabItem : ContentControl
{
    public static readonly StyledProperty<string> IconProperty =
        AvaloniaProperty.Register<RalbenorAttributeTabItem, string>(nameof(Icon), string.Empty);

    /// <summary>
    /// Title of the tab.
    /// </summary>
    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<RalbenorAttributeTabItem, string>(nameof(Title), string.Empty);

    /// <summary>
    /// Defaults to 0; no code in this class reacts to its changes or derives a pseudo-class from
    /// it.
    /// </summary>
    public static readonly StyledProperty<int> CountProperty =
        AvaloniaProperty.Register<RalbenorAttributeTabItem, int>(nameof(Count), 0);

    /// <summary>
    /// Null and empty string both count as no chip: either value clears ":chip".
    /// </summary>
    public static readonly StyledProperty<string?> ChipProperty =
        AvaloniaProperty.Register<RalbenorAttributeTabItem, string?>(nameof(Chip), null);

    /// <summary>
    /// Added as an owner of SelectingItemsControl.IsSelectedProperty instead of registering a new
    /// property, so code or styles using that shared property also reach this tab.
    /// </summary>
    public static readonly StyledProperty<bool> IsSelectedProperty =
        SelectingItemsControl.IsSelectedProperty.AddOwner<RalbenorAttributeTabItem>();

    public static readonly StyledProperty<bool> IsFirstProperty =
        AvaloniaProperty.Register<RalbenorAttributeTabItem, bool>(nameof(IsFirst), false);

    public static readonly StyledProperty<bool> IsLastProperty =
        AvaloniaProperty.Register<RalbenorAttributeTabItem, bool>(nameof(IsLast), false);

    /// <summary>
    /// Null means no custom colour; any non-null brush turns on ":custom-color".
    /// </summary>
    public static readonly StyledProperty<IBrush?> SelectedIconColorProperty =
        AvaloniaProperty.Register<RalbenorAttributeTabItem, IBrush?>(nameof(SelectedIconColor), null);

    /// <summary>
    /// Whether the tab is available. An unavailable tab gets the ":unavailable" pseudo-class.
    /// </summary>
    public static readonly StyledProperty<bool> IsAvailableProperty =
        AvaloniaProperty.Register<RalbenorAttributeTabItem, bool>(nameof(IsAvailable), true);

    /// <summary>
    /// Whether to show the trailing toggle on this tab.
    /// </summary>
    public static readonly StyledProperty<bool> ShowToggleProperty =
        AvaloniaProperty.Register<RalbenorAttributeTabItem, bool>(nameof(ShowToggle), false);

    /// <summary>
    /// Checked-state of the optional trailing toggle.
    /// </summary>
    public static readonly StyledProperty<bool> IsToggleCheckedProperty =
        AvaloniaProperty.Register<RalbenorAttributeTabItem, bool>(nameof(IsToggleChecked), true);

    /// <summary>
    /// Style-class fragment for the toggle's checked-state colour.
    /// </summary>
    public static readonly StyledProperty<string> ToggleColorClassProperty =
        AvaloniaProperty.Register<RalbenorAttributeTabItem, string>(nameof(ToggleColorClass), string.Empty);

    /// <summary>
    /// Defaults to false and is not read anywhere in this class.
    /// </summary>
    public static readonly StyledProperty<bool> IsToggleLiveOverrideProperty =
        AvaloniaProperty.Register<RalbenorAttributeTabItem, bool>(nameof(IsToggleLiveOverride), false);

    static RalbenorAttributeTabItem()
    {
        // Only these five properties invalidate rendering; Title, Count and Chip changes do not.
        AffectsRender<RalbenorAttributeTabItem>(
            IsSelectedProperty,
            IsFirstProperty,
            IsLastProperty,
            IconProperty,
            SelectedIconColorProperty);

        // Focusable by default so the tab can take keyboard focus and receive the Enter/Space keys
        // handled in OnKeyDown.
        FocusableProperty.OverrideDefaultValue<RalbenorAttributeTabItem>(true);
    }

    public string Icon
    {
        get => GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public string Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public int Count
    {
        get => GetValue(CountProperty);
        set => SetValue(CountProperty, value);
    }

    public string? Chip
    {
        get => GetValue(ChipProperty);
        set => SetValue(ChipProperty, value);
    }

    public bool IsSelected
    {
        get => GetValue(IsSelectedProperty);
        set => SetValue(IsSelectedProperty, value);
    }

    public bool IsFirst
    {
        get => GetValue(IsFirstProperty);
        set => SetValue(IsFirstProperty, value);
    }

    public bool IsLast
    {
        get => GetValue(IsLastProperty);
        set => SetValue(IsLastProperty, value);
    }

    public IBrush? SelectedIconColor
    {
        get => GetValue(SelectedIconColorProperty);
        set => SetValue(SelectedIconColorProperty, value);
    }

    public bool IsAvailable
    {
        get => GetValue(IsAvailableProperty);
        set => SetValue(IsAvailableProperty, value);
    }

    /// <summary>
    /// Sets the ":not-on-selection" pseudo-class for a tab kept out of the regular selection.
    /// </summary>
    internal void SetNotOnSelection(bool value) =>
        PseudoClasses.Set(":not-on-selection", value);

    public bool ShowToggle
    {
        get => GetValue(ShowToggleProperty);
        set => SetValue(ShowToggleProperty, value);
    }

    public bool IsToggleChecked
    {
        get => GetValue(IsToggleCheckedProperty);
        set => SetValue(IsToggleCheckedProperty, value);
    }

    public string ToggleColorClass
    {
        get => GetValue(ToggleColorClassProperty);
        set => SetValue(ToggleColorClassProperty, value);
    }

    public bool IsToggleLiveOverride
    {
        get => GetValue(IsToggleLiveOverrideProperty);
        set => SetValue(IsToggleLiveOverrideProperty, value);
    }

    /// <summary>
    /// Recomputes six pseudo-classes from current values, so repeated calls are harmless. It never
    /// touches ":not-on-selection", which keeps whatever SetNotOnSelection last set.
    /// </summary>
    private void UpdatePseudoClasses()
    {
        PseudoClasses.Set(":selected", IsSelected);
        PseudoClasses.Set(":first", IsFirst);
        PseudoClasses.Set(":last", IsLast);
        PseudoClasses.Set(":custom-color", SelectedIconColor != null);
        PseudoClasses.Set(":unavailable", !IsAvailable);
        PseudoClasses.Set(":chip", !string.IsNullOrEmpty(Chip));
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        // Values set before the template exists never produced a property change to react to, so
        // the pseudo-classes are synced once here.
        UpdatePseudoClasses();
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // Only properties that feed a pseudo-class trigger a refresh; changing Icon, Title or
        // Count does not.
        if (change.Property == IsSelectedProperty
            || change.Property == IsFirstProperty
            || change.Property == IsLastProperty
            || change.Property == SelectedIconColorProperty
            || change.Property == ChipProperty)
        {
            UpdatePseudoClasses();
        }
        else if (change.Property == IsAvailableProperty)
        {
            UpdatePseudoClasses();
            // Looks up the ancestor through the visual tree, unlike SelectFromUser, which walks
            // the Parent chain. When the tab is not attached under a tab control, the
            // null-conditional skips the call.
            this.FindAncestorOfType<RalbenorAttributeTabControl>()?.UpdateAvailability();
        }
    }

    /// <summary>
    /// Selects this tab as if the user had clicked it, routed through the nearest
    /// RalbenorAttributeTabControl ancestor. Returns false if no such ancestor was found.
    /// </summary>
    public bool SelectFromUser()
    {
        // Walks Parent links outward and stops at the first RalbenorAttributeTabControl, so with
        // nested tab controls the innermost one selects the tab.
        for (var parent = Parent; parent != null; parent = parent.Parent)
        {
            if (parent is RalbenorAttributeTabControl control)
            {
                control.SelectItem(this);
                return true;
            }
        }
        return false;
    }

    protected override AutomationPeer OnCreateAutomationPeer() =>
        new Automation.RalbenorAttributeTabItemAutomationPeer(this);

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Marks the press handled only when a tab control took the selection; otherwise the event
        // stays unhandled.
        if (SelectFromUser())
        {
            e.Handled = true;
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Only Enter and Space activate the tab; all other keys are left unhandled.
        if (e.Key is Key.Enter or Key.Space)
        {
            if (SelectFromUser())
            {
                e.Handled = true;
            }
        }
    }
}
