/*
 * Registers the app's card and toast-notification styles for Avalonia in code, building each
 * selector and setter list by hand. AddStyles is the entry point. It first registers a deferred
 * tint brush. Then it adds a card style, two lead styles for each notification kind through
 * AddKindStyles, and the close and action button styles. Most colours go through Dynamic, so they
 * are looked up by resource key when applied and follow later changes to those resources. Styles
 * are appended in order, and where two match the same control and property, the later one wins.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Projektanker.Icons.Avalonia;

namespace CompiledAvaloniaXaml
{
    public partial class StylesLoader
    {
        public static void AddStyles(IServiceProvider serviceProvider, Styles styles)
        {
            // The brush is added as a deferred entry, so ToastTintFactory.Create runs only when
            // the key is first looked up, not at registration time.
            styles.Resources.AddDeferred("Toast.AccentTint.Brush", ToastTintFactory.Create);

            // Cards get the primary surface colour, a soft drop shadow and 4-pixel rounded
            // corners. The shadow string reads offset x, offset y, blur, spread, then an ARGB
            // colour.
            styles.Add(new Style(x => x.OfType<Border>().Class("card"))
            {
                Setters =
                {
                    Dynamic(Border.BackgroundProperty, "Surface.Primary.Brush"),
                    new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 4 16 0 #59000000")),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(4.0, 4.0, 4.0, 4.0)),
                }
            });

            // Each call appends two styles. Info differs from the other kinds in taking its lead
            // background from the deferred tint brush above rather than from a fixed brush key.
            AddKindStyles(styles, "info", "Toast.AccentTint.Brush", "State.Info.Brush");
            AddKindStyles(styles, "success", "State.Success.Subtle.Brush", "State.Success.Brush");
            AddKindStyles(styles, "warning", "State.Warning.Subtle.Brush", "State.Warning.Brush");
            AddKindStyles(styles, "error", "State.Error.10.Brush", "State.Error.Brush");
            AddKindStyles(styles, "midi", "Mode.Midi.Subtle.Brush", "Mode.Midi.Brush");

            // The close button is a fixed 24 by 24 square with no padding or border and a
            // transparent background. It centres its content and uses the secondary text colour
            // until hovered.
            styles.Add(new Style(x => x.OfType<Button>().Class("toastClose"))
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 24.0),
                    new Setter(Layoutable.HeightProperty, 24.0),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0.0, 0.0, 0.0, 0.0)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4.0, 4.0, 4.0, 4.0)),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0.0, 0.0, 0.0, 0.0)),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                    Dynamic(TemplatedControl.ForegroundProperty, "Text.Secondary.Brush"),
                }
            });

            // While the pointer is over a close button, this selector reaches into the button's
            // template to the ContentPresenter named PART_ContentPresenter. It sets the
            // presenter's own values, keeping the background transparent and switching the text to
            // the primary colour.
            styles.Add(new Style(x => x.OfType<Button>().Class("toastClose").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent)),
                    Dynamic(ContentPresenter.ForegroundProperty, "Text.Primary.Brush"),
                }
            });

            // Action buttons share a 28-pixel height, 12-pixel side padding, a 1-pixel light
            // border and the UI font at size 12, medium weight.
            styles.Add(new Style(x => x.OfType<Button>().Class("toastAction"))
            {
                Setters =
                {
                    new Setter(Layoutable.HeightProperty, 28.0),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(12.0, 0.0, 12.0, 0.0)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4.0, 4.0, 4.0, 4.0)),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1.0, 1.0, 1.0, 1.0)),
                    Dynamic(TemplatedControl.BorderBrushProperty, "Surface.Light.Brush"),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                    Dynamic(TemplatedControl.FontFamilyProperty, "UiFont"),
                    new Setter(TemplatedControl.FontSizeProperty, 12.0),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.Medium),
                    Dynamic(TemplatedControl.BackgroundProperty, "Surface.Primary.Brush"),
                    Dynamic(TemplatedControl.ForegroundProperty, "Text.Primary.Brush"),
                }
            });

            styles.Add(new Style(x => x.OfType<Button>().Class("toastAction").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    Dynamic(ContentPresenter.BackgroundProperty, "Surface.Hover.Brush"),
                    Dynamic(ContentPresenter.BorderBrushProperty, "Surface.Light.Brush"),
                    Dynamic(ContentPresenter.ForegroundProperty, "Text.Primary.Brush"),
                }
            });

            // Primary actions are added after the base toastAction style. When both match, these
            // later setters override the background and drop the border to zero.
            styles.Add(new Style(x => x.OfType<Button>().Class("toastAction").Class("primary"))
            {
                Setters =
                {
                    Dynamic(TemplatedControl.BackgroundProperty, "Surface.Active.Brush"),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0.0, 0.0, 0.0, 0.0)),
                    Dynamic(TemplatedControl.ForegroundProperty, "Text.Primary.Brush"),
                }
            });

            // This style is added after the general action hover style for the same reason. A
            // primary button matches both, and this later one supplies the active hover brush.
            styles.Add(new Style(x => x.OfType<Button>().Class("toastAction").Class("primary").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    Dynamic(ContentPresenter.BackgroundProperty, "Surface.Active.Hover.Brush"),
                    Dynamic(ContentPresenter.ForegroundProperty, "Text.Primary.Brush"),
                }
            });
        }

        /// <summary>
        /// Matches descendants of any element carrying both the ntf class and the given kind class.
        /// For example, kind "success" styles a Border with class lead and an Icon with class
        /// leadIcon inside an ntf success container.
        /// </summary>
        private static void AddKindStyles(Styles styles, string kind, string leadBrushKey, string iconBrushKey)
        {
            styles.Add(new Style(x => x.Class("ntf").Class(kind).Descendant().OfType<Border>().Class("lead"))
            {
                Setters =
                {
                    Dynamic(Border.BackgroundProperty, leadBrushKey),
                }
            });

            styles.Add(new Style(x => x.Class("ntf").Class(kind).Descendant().OfType<Icon>().Class("leadIcon"))
            {
                Setters =
                {
                    Dynamic(TemplatedControl.ForegroundProperty, iconBrushKey),
                }
            });
        }

        /// <summary>
        /// Wraps the key in a DynamicResourceExtension, so the setter's value is resolved by key
        /// when applied to a control rather than fixed when the style is built.
        /// </summary>
        private static Setter Dynamic(AvaloniaProperty property, string resourceKey)
        {
            return new Setter(property, new DynamicResourceExtension(resourceKey));
        }
    }
}
