/*
 * Builds, in code, the Avalonia styles for the visualiser canvas: a bar, segmented selectors,
 * toggle buttons, a side rail of tabs, panels with headers, labelled numeric fields and tile
 * lists. Small local helpers create selectors, dynamic resource lookups, transparent brushes and
 * hand cursors. Each style is then appended to the caller's Styles collection in a fixed order,
 * with hover, active, selected and pressed variants placed after the base style they refine.
 * Colours are not fixed values; they are resource keys resolved at runtime. Styling depends on
 * style classes such as visSegment or open and on pseudo-classes such as :toggle, :active and
 * :dragging being set on the controls.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using RALBENOR.Avalonia.Views.Controls;
using Path = Avalonia.Controls.Shapes.Path;

namespace CompiledAvaloniaXaml
{
    public partial class CompiledXaml
    {
        /// <summary>
        /// Appends every style below to the given collection in source order and never clears it,
        /// so calling this twice on one collection adds each style a second time. Order matters
        /// because a later matching style at the same priority takes precedence over an earlier
        /// one, which is why every state style sits after its base style.
        /// </summary>
        public static void PopulateVisualiserCanvasStyles(IServiceProvider serviceProvider, Styles styles)
        {
            // Starts a selector chain from no parent, matching controls of exactly type T. OfType
            // does not match subclasses, so a control derived from RalbenorButton or Border does not
            // get these styles.
            static Selector Of<T>() => ((Selector)null).OfType(typeof(T));
            // Wraps a resource key in a dynamic lookup. The setter's value is resolved from the
            // resources in scope when the style applies, and it follows later changes to that
            // resource, such as a swapped theme dictionary.
            static DynamicResourceExtension Resource(string key) => new DynamicResourceExtension(key);
            // Builds a new brush whose alpha byte is zero, so it paints nothing while still giving
            // the property an explicit value instead of leaving it unset. Each call yields its own
            // instance.
            static ImmutableSolidColorBrush Transparent() => new ImmutableSolidColorBrush(0x00FFFFFFu);
            // Creates a separate hand cursor for each setter that uses it.
            static Cursor Hand() => new Cursor(StandardCursorType.Hand);
            // Matches an RalbenorButton that carries the given style class and the ":toggle"
            // pseudo-class plus one state pseudo-class. Toggle styles therefore never reach plain,
            // non-toggle buttons of the same class.
            static Selector Toggle(string buttonClass, string state) => Of<RalbenorButton>().Class(buttonClass).Class(":toggle").Class(state);
            // Matches the exact Button type carrying the visRailTab class. Every rail-tab style
            // below starts from this selector, including those that reach into the tab's template
            // or descendants.
            static Selector RailTab() => Of<Button>().Class("visRailTab");
            // Child() limits the match to numeric inputs placed directly inside a visField stack
            // panel. An input wrapped in another panel within the field is not styled.
            static Selector FieldNumeric() => Of<StackPanel>().Class("visField").Child().OfType(typeof(RalbenorNumericUpDown));
            // Descendant() matches list items at any depth below a visSegments list box, which
            // covers the items its template generates.
            static Selector SegmentItem() => Of<ListBox>().Class("visSegments").Descendant().OfType(typeof(ListBoxItem));
            static Selector TileFace() => Of<Border>().Class("visTileFace");
            // Same pattern as SegmentItem, but for list items below a visTiles list box. The tile
            // hover, selection and spacing styles are built from this selector.
            static Selector TileItem() => Of<ListBox>().Class("visTiles").Descendant().OfType(typeof(ListBoxItem));
            // Narrows the match to a visTileFace border anywhere inside a selected tile item. The
            // selected-tile styles below extend this selector to reach the face's icons and text.
            static Selector SelectedTileFace() => TileItem().Class(":selected").Descendant().OfType(typeof(Border)).Class("visTileFace");

            // A visBar border sits on the primary surface with a 2-pixel inset and 4-pixel rounded
            // corners.
            styles.Add(new Style
            {
                Selector = Of<Border>().Class("visBar"),
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Resource("Surface.Primary.Brush")),
                    new Setter(Decorator.PaddingProperty, new Thickness(2, 2, 2, 2)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(4, 4, 4, 4)),
                },
            });

            // Sets the base size and text colour for visSegment buttons: 24 high with 12 on each
            // side. The :toggle styles that follow change only colours, by state.
            styles.Add(new Style
            {
                Selector = Of<RalbenorButton>().Class("visSegment"),
                Setters =
                {
                    new Setter(Layoutable.HeightProperty, 24d),
                    new Setter(RalbenorButton.CornerRadiusProperty, new CornerRadius(2, 2, 2, 2)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 0, 12, 0)),
                    new Setter(TemplatedControl.ForegroundProperty, Resource("Text.Secondary.Brush")),
                },
            });

            // Enabled segment toggles that are not otherwise styled sit on a transparent
            // background, so the bar behind them shows through.
            styles.Add(new Style
            {
                Selector = Toggle("visSegment", ":enabled"),
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Transparent()),
                },
            });

            // The hover brush requires :enabled as well as :pointerover, on top of the class and
            // :toggle.
            styles.Add(new Style
            {
                Selector = Toggle("visSegment", ":enabled").Class(":pointerover"),
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Resource("Surface.Hover.Brush")),
                },
            });

            // Active segments use the elevated surface and primary text. The second Or branch,
            // with :pointerover, keeps these colours on an active segment under the pointer; this
            // style is also added after the hover style.
            styles.Add(new Style
            {
                Selector = Selectors.Or(
                    Toggle("visSegment", ":active"),
                    Toggle("visSegment", ":active").Class(":pointerover")),
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Resource("Surface.Elevated.Brush")),
                    new Setter(TemplatedControl.ForegroundProperty, Resource("Text.Primary.Brush")),
                },
            });

            // Enabled visSwitch toggles keep secondary text and a transparent border brush.
            styles.Add(new Style
            {
                Selector = Toggle("visSwitch", ":enabled"),
                Setters =
                {
                    new Setter(TemplatedControl.ForegroundProperty, Resource("Text.Secondary.Brush")),
                    new Setter(TemplatedControl.BorderBrushProperty, Transparent()),
                },
            });

            // Active switches get the active surface and primary text. Border thickness is set to
            // zero, so an active switch draws no border, and the :pointerover branch keeps the
            // same look while hovered.
            styles.Add(new Style
            {
                Selector = Selectors.Or(
                    Toggle("visSwitch", ":active"),
                    Toggle("visSwitch", ":active").Class(":pointerover")),
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Resource("Surface.Active.Brush")),
                    new Setter(TemplatedControl.ForegroundProperty, Resource("Text.Primary.Brush")),
                    new Setter(TemplatedControl.BorderBrushProperty, Transparent()),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)),
                },
            });

            // visSolo buttons are fixed 28 by 28 squares. Their colours come from the visSolo
            // toggle styles further down.
            styles.Add(new Style
            {
                Selector = Of<RalbenorButton>().Class("visSolo"),
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 28d),
                    new Setter(Layoutable.HeightProperty, 28d),
                },
            });

            // Applies to every visSwitch button, toggle or not. The 16 by 16 values go to
            // RalbenorButton's own SVG size properties rather than to the button's layout size.
            styles.Add(new Style
            {
                Selector = Of<RalbenorButton>().Class("visSwitch"),
                Setters =
                {
                    new Setter(RalbenorButton.CornerRadiusProperty, new CornerRadius(4, 4, 4, 4)),
                    new Setter(RalbenorButton.SvgWidthProperty, 16d),
                    new Setter(RalbenorButton.SvgHeightProperty, 16d),
                },
            });

            // Enabled visSolo toggles sit on the primary surface, unlike enabled segments, which
            // are transparent.
            styles.Add(new Style
            {
                Selector = Toggle("visSolo", ":enabled"),
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Resource("Surface.Primary.Brush")),
                },
            });

            // Hovering an enabled visSolo toggle swaps in the hover brush; this style is added
            // after its base style.
            styles.Add(new Style
            {
                Selector = Toggle("visSolo", ":enabled").Class(":pointerover"),
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Resource("Surface.Hover.Brush")),
                },
            });

            // A ghost-style delete button turns to the exit state brush under the pointer. The
            // visDelete class, :ghost and :pointerover must all be present.
            styles.Add(new Style
            {
                Selector = Of<RalbenorButton>().Class("visDelete").Class(":ghost").Class(":pointerover"),
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Resource("State.Exit.Brush")),
                    new Setter(TemplatedControl.ForegroundProperty, Resource("Text.Primary.Brush")),
                    new Setter(TemplatedControl.BorderBrushProperty, Transparent()),
                },
            });

            // While pressed, the button keeps the exit brush at 0.8 opacity. Opacity also fades
            // its content, so a press looks dimmer than the hover state.
            styles.Add(new Style
            {
                Selector = Of<RalbenorButton>().Class("visDelete").Class(":ghost").Class(":pressed"),
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Resource("State.Exit.Brush")),
                    new Setter(Visual.OpacityProperty, 0.8),
                },
            });

            // Rail tabs are 64 by 52, borderless and transparent, with their content centred both
            // ways. Text and icon sizes come from the descendant styles further down.
            styles.Add(new Style
            {
                Selector = RailTab(),
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 64d),
                    new Setter(Layoutable.HeightProperty, 52d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 4, 4, 4)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(2, 2, 2, 2)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)),
                    new Setter(TemplatedControl.BackgroundProperty, Transparent()),
                    new Setter(TemplatedControl.ForegroundProperty, Resource("Text.Secondary.Brush")),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                    new Setter(InputElement.CursorProperty, Hand()),
                },
            });

            // Hovering a rail tab sets the hover brush on the tab itself; the template style below
            // carries it to the presenter.
            styles.Add(new Style
            {
                Selector = RailTab().Class(":pointerover"),
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Resource("Surface.Hover.Brush")),
                },
            });

            // open is a plain style class, not a pseudo-class, so code must add or remove it to
            // mark the current tab. The :pointerover branch keeps the elevated look while an open
            // tab is hovered.
            styles.Add(new Style
            {
                Selector = Selectors.Or(
                    RailTab().Class("open"),
                    RailTab().Class("open").Class(":pointerover")),
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Resource("Surface.Elevated.Brush")),
                    new Setter(TemplatedControl.ForegroundProperty, Resource("Text.Primary.Brush")),
                },
            });

            // Reaches into the tab's template for the presenter named PART_ContentPresenter and
            // binds its background and foreground to the tab's own values. On hover the presenter
            // therefore shows the brush set on the tab above, rather than one from another style
            // aimed at the presenter. A template without a presenter of that name is unaffected.
            styles.Add(new Style
            {
                Selector = RailTab().Class(":pointerover").Template().OfType(typeof(ContentPresenter)).Name("PART_ContentPresenter"),
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty)),
                    new Setter(ContentPresenter.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty)),
                },
            });

            // Uses the same binding while pressed. No rail-tab style sets a pressed colour, so the
            // presenter shows whatever Background the styles above have put on the tab.
            styles.Add(new Style
            {
                Selector = RailTab().Class(":pressed").Template().OfType(typeof(ContentPresenter)).Name("PART_ContentPresenter"),
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty)),
                    new Setter(ContentPresenter.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty)),
                },
            });

            // Every TextBlock inside a rail tab, at any depth, gets size 9 medium text centred
            // horizontally.
            styles.Add(new Style
            {
                Selector = RailTab().Descendant().OfType(typeof(TextBlock)),
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 9d),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.Medium),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                },
            });

            // Rail icons drawn as Path get 1.5-wide strokes with rounded caps and joins. Stroke
            // colour is not set here.
            styles.Add(new Style
            {
                Selector = RailTab().Descendant().OfType(typeof(Path)),
                Setters =
                {
                    new Setter(Shape.StrokeThicknessProperty, 1.5),
                    new Setter(Shape.StrokeLineCapProperty, PenLineCap.Round),
                    new Setter(Shape.StrokeJoinProperty, PenLineJoin.Round),
                },
            });

            // ClipToBounds cuts off any child content that extends past the panel's rectangle.
            styles.Add(new Style
            {
                Selector = Of<Border>().Class("visPanel"),
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Resource("Surface.Base.Brush")),
                    new Setter(Border.BorderBrushProperty, Resource("Surface.Light.Brush")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(4, 4, 4, 4)),
                    new Setter(Visual.ClipToBoundsProperty, true),
                },
            });

            // Headers are 32 high with uneven padding: 10 on the left and 4 on the right.
            styles.Add(new Style
            {
                Selector = Of<Border>().Class("visHeader"),
                Setters =
                {
                    new Setter(Layoutable.HeightProperty, 32d),
                    new Setter(Decorator.PaddingProperty, new Thickness(10, 0, 4, 0)),
                    new Setter(Border.BackgroundProperty, Resource("Surface.Light.Brush")),
                },
            });

            // A header that also has the plain class gets symmetric 10-pixel padding. Its 32
            // height and background still come from the header style above.
            styles.Add(new Style
            {
                Selector = Of<Border>().Class("visHeader").Class("plain"),
                Setters =
                {
                    new Setter(Decorator.PaddingProperty, new Thickness(10, 0, 10, 0)),
                },
            });

            // Titles are vertically centred, so they sit in the middle of the 32-high header.
            styles.Add(new Style
            {
                Selector = Of<TextBlock>().Class("visTitle"),
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 12d),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.Medium),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    new Setter(TextBlock.ForegroundProperty, Resource("Text.Primary.Brush")),
                },
            });

            // visBody stacks its children 6 apart, with an 8 margin on three sides and 10 at the
            // bottom.
            styles.Add(new Style
            {
                Selector = Of<StackPanel>().Class("visBody"),
                Setters =
                {
                    new Setter(Layoutable.MarginProperty, new Thickness(8, 8, 8, 10)),
                    new Setter(StackPanel.SpacingProperty, 6d),
                },
            });

            // Labels are size 10 in the tertiary text colour, a step below titles.
            styles.Add(new Style
            {
                Selector = Of<TextBlock>().Class("visLabel"),
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 10d),
                    new Setter(TextBlock.ForegroundProperty, Resource("Text.Tertiary.Brush")),
                },
            });

            // visPicked text matches the label size but uses medium weight and primary colour, so
            // it stands out from the labels.
            styles.Add(new Style
            {
                Selector = Of<TextBlock>().Class("visPicked"),
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 10d),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.Medium),
                    new Setter(TextBlock.ForegroundProperty, Resource("Text.Primary.Brush")),
                },
            });

            // visField stacks its children vertically, 4 apart.
            styles.Add(new Style
            {
                Selector = Of<StackPanel>().Class("visField"),
                Setters =
                {
                    new Setter(StackPanel.OrientationProperty, Orientation.Vertical),
                    new Setter(StackPanel.SpacingProperty, 4d),
                },
            });

            // Numeric inputs inside a field are fixed at 88 wide with no border.
            styles.Add(new Style
            {
                Selector = FieldNumeric(),
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 88d),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)),
                },
            });

            // Template() reaches the RepeatButton parts inside the numeric input's template and
            // dims them to 0.45. The next style raises each button to full opacity only while the
            // pointer is over that button.
            styles.Add(new Style
            {
                Selector = FieldNumeric().Template().OfType(typeof(RepeatButton)),
                Setters =
                {
                    new Setter(Visual.OpacityProperty, 0.45),
                },
            });

            styles.Add(new Style
            {
                Selector = FieldNumeric().Template().OfType(typeof(RepeatButton)).Class(":pointerover"),
                Setters =
                {
                    new Setter(Visual.OpacityProperty, 1d),
                },
            });

            // Standard tile faces are 72 by 64. The 64-wide text set further down leaves (72 - 64)
            // / 2 = 4 on each side.
            styles.Add(new Style
            {
                Selector = TileFace(),
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 72d),
                    new Setter(Layoutable.HeightProperty, 64d),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(4, 4, 4, 4)),
                    new Setter(Border.BackgroundProperty, Resource("Surface.Primary.Brush")),
                },
            });

            // In the model variant, Width NaN means no fixed width in Avalonia, so with Stretch
            // the face fills the width its item gives it. The height becomes 66.
            styles.Add(new Style
            {
                Selector = TileFace().Class("model"),
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, double.NaN),
                    new Setter(Layoutable.HeightProperty, 66d),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                },
            });

            // For text inside a model face, the fixed width is cleared and 2 pixels of space are
            // added at each side.
            styles.Add(new Style
            {
                Selector = TileFace().Class("model").Descendant().OfType(typeof(TextBlock)),
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, double.NaN),
                    new Setter(Layoutable.MarginProperty, new Thickness(2, 0, 2, 0)),
                },
            });

            // The negative margin pulls the grid list 2 out past its slot on every side. With the
            // 2-pixel item margin set next, the outermost item edges come back to the slot: -2 + 2
            // = 0.
            styles.Add(new Style
            {
                Selector = Of<ListBox>().Class("visTiles").Class("visGrid"),
                Setters =
                {
                    new Setter(Layoutable.MarginProperty, new Thickness(-2, -2, -2, -2)),
                },
            });

            // Items in a visGrid tile list get 2 on every side, so neighbours sit 2 + 2 = 4 apart.
            // Content stretches horizontally, so a model face with no fixed width can fill the
            // item.
            styles.Add(new Style
            {
                Selector = Of<ListBox>().Class("visTiles").Class("visGrid").Descendant().OfType(typeof(ListBoxItem)),
                Setters =
                {
                    new Setter(Layoutable.MarginProperty, new Thickness(2, 2, 2, 2)),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                },
            });

            // The frame is 28 high with 2 padding, leaving 28 - 2 - 2 = 24 inside. That matches
            // the 24 height given to segment items and visSegment buttons.
            styles.Add(new Style
            {
                Selector = Of<Border>().Class("visSegmentsFrame"),
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Resource("Surface.Dark.Brush")),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(4, 4, 4, 4)),
                    new Setter(Decorator.PaddingProperty, new Thickness(2, 2, 2, 2)),
                    new Setter(Layoutable.HeightProperty, 28d),
                },
            });

            // The list is transparent, borderless and unpadded, so the visSegmentsFrame border
            // behind it supplies the visible background.
            styles.Add(new Style
            {
                Selector = Of<ListBox>().Class("visSegments"),
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Transparent()),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 0, 0, 0)),
                },
            });

            // A larger MinHeight would override Height, so MinHeight is set to 0 to keep each
            // segment item at exactly 24.
            styles.Add(new Style
            {
                Selector = SegmentItem(),
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 0, 0, 0)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 0)),
                    new Setter(Layoutable.MinHeightProperty, 0d),
                    new Setter(Layoutable.HeightProperty, 24d),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4, 4, 4, 4)),
                    new Setter(InputElement.CursorProperty, Hand()),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                    new Setter(TemplatedControl.ForegroundProperty, Resource("Text.Secondary.Brush")),
                },
            });

            // The item's template presenter gets a transparent background and the same 4 corner
            // radius as the item, so the state fills below are drawn with matching rounding.
            styles.Add(new Style
            {
                Selector = SegmentItem().Template().OfType(typeof(ContentPresenter)),
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Transparent()),
                    new Setter(ContentPresenter.CornerRadiusProperty, new CornerRadius(4, 4, 4, 4)),
                },
            });

            // A hovered segment item fills its presenter with the hover brush.
            styles.Add(new Style
            {
                Selector = SegmentItem().Class(":pointerover").Template().OfType(typeof(ContentPresenter)),
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Resource("Surface.Hover.Brush")),
                },
            });

            // Selected, selected-and-hovered and pressed items all fill the presenter with the
            // active brush. It is added after the hover style, and its explicit
            // selected-with-pointerover branch keeps a selected item's fill while it is hovered.
            styles.Add(new Style
            {
                Selector = Selectors.Or(
                    SegmentItem().Class(":selected").Template().OfType(typeof(ContentPresenter)),
                    SegmentItem().Class(":selected").Class(":pointerover").Template().OfType(typeof(ContentPresenter)),
                    SegmentItem().Class(":pressed").Template().OfType(typeof(ContentPresenter))),
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Resource("Surface.Active.Brush")),
                },
            });

            // A selected item's foreground turns to primary text, and the Path stroke binding
            // below picks up this change.
            styles.Add(new Style
            {
                Selector = SegmentItem().Class(":selected"),
                Setters =
                {
                    new Setter(TemplatedControl.ForegroundProperty, Resource("Text.Primary.Brush")),
                },
            });

            // visOption buttons are 24 high and stretch across their slot. MinWidth 0 lets a
            // narrow slot shrink them, and their content stays centred.
            styles.Add(new Style
            {
                Selector = Of<RalbenorButton>().Class("visOption"),
                Setters =
                {
                    new Setter(Layoutable.HeightProperty, 24d),
                    new Setter(Layoutable.MinWidthProperty, 0d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 0, 4, 0)),
                    new Setter(RalbenorButton.CornerRadiusProperty, new CornerRadius(4, 4, 4, 4)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                    new Setter(RalbenorButton.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(TemplatedControl.FontSizeProperty, 10d),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.Medium),
                    new Setter(TemplatedControl.ForegroundProperty, Resource("Text.Secondary.Brush")),
                },
            });

            // Uses the same selector as the style above and adds transparent background and border
            // brushes; both styles apply to each visOption button.
            styles.Add(new Style
            {
                Selector = Of<RalbenorButton>().Class("visOption"),
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Transparent()),
                    new Setter(TemplatedControl.BorderBrushProperty, Transparent()),
                },
            });

            // Hovering a visOption button swaps its background to the hover brush.
            styles.Add(new Style
            {
                Selector = Of<RalbenorButton>().Class("visOption").Class(":pointerover"),
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Resource("Surface.Hover.Brush")),
                },
            });

            // Active options use the active surface and primary text, whether hovered or not.
            styles.Add(new Style
            {
                Selector = Selectors.Or(
                    Of<RalbenorButton>().Class("visOption").Class(":active"),
                    Of<RalbenorButton>().Class("visOption").Class(":active").Class(":pointerover")),
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Resource("Surface.Active.Brush")),
                    new Setter(TemplatedControl.ForegroundProperty, Resource("Text.Primary.Brush")),
                    new Setter(TemplatedControl.BorderBrushProperty, Transparent()),
                },
            });

            // Icons in segment lists draw at their natural size, centred, and take their stroke
            // from the Foreground of the nearest ListBoxItem ancestor through a compiled binding.
            // For example, an unselected item has Text.Secondary.Brush from the item style, so its
            // icon is secondary. Once the item is selected, Text.Primary.Brush is set and the
            // stroke follows, with no separate selected style needed for paths.
            styles.Add(new Style
            {
                Selector = Of<ListBox>().Class("visSegments").Descendant().OfType(typeof(Path)),
                Setters =
                {
                    new Setter(Shape.StretchProperty, Stretch.None),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    new Setter(Shape.StrokeProperty, new CompiledBindingExtension(
                        new CompiledBindingPathBuilder(1)
                            .Ancestor(typeof(ListBoxItem), 0)
                            .Property(TemplatedControl.ForegroundProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                            .Build())),
                    new Setter(Shape.StrokeThicknessProperty, 1.5),
                    new Setter(Shape.StrokeLineCapProperty, PenLineCap.Round),
                    new Setter(Shape.StrokeJoinProperty, PenLineJoin.Round),
                },
            });

            // Text in segment lists is size 10 medium; its colour comes from the item's
            // Foreground.
            styles.Add(new Style
            {
                Selector = Of<ListBox>().Class("visSegments").Descendant().OfType(typeof(TextBlock)),
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 10d),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.Medium),
                },
            });

            // Only a StackPanel that is a direct child of the face gets 4 spacing and vertical
            // centring; panels nested deeper keep their own settings.
            styles.Add(new Style
            {
                Selector = TileFace().Child().OfType(typeof(StackPanel)),
                Setters =
                {
                    new Setter(StackPanel.SpacingProperty, 4d),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                },
            });

            // Tile icons are 32 by 24 with secondary strokes. The selected-face style further down
            // switches the stroke to primary.
            styles.Add(new Style
            {
                Selector = TileFace().Descendant().OfType(typeof(Path)),
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 32d),
                    new Setter(Layoutable.HeightProperty, 24d),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(Shape.StrokeProperty, Resource("Text.Secondary.Brush")),
                    new Setter(Shape.StrokeThicknessProperty, 1.5),
                    new Setter(Shape.StrokeLineCapProperty, PenLineCap.Round),
                    new Setter(Shape.StrokeJoinProperty, PenLineJoin.Round),
                },
            });

            // Text is capped at 64 wide and wraps, centred. With an 11 line height, a face holding
            // the 24-high icon, 4 of spacing and two text lines needs 24 + 4 + 22 = 50, which fits
            // within the 64 face height.
            styles.Add(new Style
            {
                Selector = TileFace().Descendant().OfType(typeof(TextBlock)),
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 9d),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.Medium),
                    new Setter(TextBlock.LineHeightProperty, 11d),
                    new Setter(Layoutable.WidthProperty, 64d),
                    new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center),
                    new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(TextBlock.ForegroundProperty, Resource("Text.Secondary.Brush")),
                },
            });

            // Three cases give a tile face the hover brush: a visTile content control under the
            // pointer, one carrying the :dragging pseudo-class, or a tile list item under the
            // pointer. In each case the visTileFace border inside is recoloured.
            styles.Add(new Style
            {
                Selector = Selectors.Or(
                    Of<ContentControl>().Class("visTile").Class(":pointerover").Descendant().OfType(typeof(Border)).Class("visTileFace"),
                    Of<ContentControl>().Class("visTile").Class(":dragging").Descendant().OfType(typeof(Border)).Class("visTileFace"),
                    TileItem().Class(":pointerover").Descendant().OfType(typeof(Border)).Class("visTileFace")),
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Resource("Surface.Hover.Brush")),
                },
            });

            // Selected faces use the active surface. This style is added after the hover style
            // above.
            styles.Add(new Style
            {
                Selector = SelectedTileFace(),
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Resource("Surface.Active.Brush")),
                },
            });

            // Icons in a selected face switch their stroke to primary text.
            styles.Add(new Style
            {
                Selector = SelectedTileFace().Descendant().OfType(typeof(Path)),
                Setters =
                {
                    new Setter(Shape.StrokeProperty, Resource("Text.Primary.Brush")),
                },
            });

            // Text in a selected face switches to primary, matching the icon.
            styles.Add(new Style
            {
                Selector = SelectedTileFace().Descendant().OfType(typeof(TextBlock)),
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, Resource("Text.Primary.Brush")),
                },
            });

            // The tile list has no border, padding or background, so only the tile faces are
            // visible.
            styles.Add(new Style
            {
                Selector = Of<ListBox>().Class("visTiles"),
                Setters =
                {
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 0, 0, 0)),
                    new Setter(TemplatedControl.BackgroundProperty, Transparent()),
                },
            });

            // Items keep only right and bottom margins of 4, so neighbours sit 4 apart with no
            // extra space along the top and left. MinHeight 0 lets each item's height follow its
            // face.
            styles.Add(new Style
            {
                Selector = TileItem(),
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 0, 0, 0)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 4, 4)),
                    new Setter(Layoutable.MinHeightProperty, 0d),
                    new Setter(InputElement.CursorProperty, Hand()),
                },
            });

            // The item's template presenter is given a transparent background in its normal,
            // hovered, selected, pressed and selected-hovered states. Tile state therefore shows
            // through the face border colours above rather than behind the tile.
            styles.Add(new Style
            {
                Selector = Selectors.Or(
                    TileItem().Template().OfType(typeof(ContentPresenter)),
                    TileItem().Class(":pointerover").Template().OfType(typeof(ContentPresenter)),
                    TileItem().Class(":selected").Template().OfType(typeof(ContentPresenter)),
                    TileItem().Class(":pressed").Template().OfType(typeof(ContentPresenter)),
                    TileItem().Class(":selected").Class(":pointerover").Template().OfType(typeof(ContentPresenter))),
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Transparent()),
                },
            });

            // visTile content controls get the hand cursor, as tile list items do.
            styles.Add(new Style
            {
                Selector = Of<ContentControl>().Class("visTile"),
                Setters =
                {
                    new Setter(InputElement.CursorProperty, Hand()),
                },
            });
        }
    }
}
