/*
 * Builds control trees for control templates: a horizontal slider layout, two small pieces it uses
 * for its repeat buttons, its thumb dot, and two chrome variants that wrap a named content
 * presenter. Each builder gets a context from LoadAppStyles(a), stores its root in context.ouw,
 * then builds the tree in a fixed order. Each element is opened with BeginInit, its properties and
 * children are set, and it is closed with EndInit, children before parents. The slider layout does
 * not build its button and thumb visuals itself. It hands the other builders to deferred template
 * factories, and those run later, when each template is applied.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
namespace CompiledAvaloniaXaml
{
    public partial class StylesLoader
    {
        private partial class StyleFactories
        {
            /// <summary>
            /// Returns a Grid with two children: a rounded rail underneath and a Track on top. The
            /// Track's decrease button, increase button and thumb are set through Track properties,
            /// not added as Grid children. Every context.oux call here is matched by a later
            /// context.b call, nested in the same order as the elements. The increase button gets
            /// neither call. The method is unsafe because it takes addresses of static builder
            /// methods as function pointers.
            /// </summary>
            public static unsafe object BuildSliderLayout(IServiceProvider a)
            {
                global::bf.BuildContext<Styles> context = LoadAppStyles(a);
                // context.ouw is assigned before BeginInit, and that same object is the value this
                // method returns.
                context.ouw = new Grid();
                object root = context.ouw;
                ((ISupportInitialize)root).BeginInit();
                Grid grid = (Grid)root;
                context.oux(grid);

                Border rail = new Border();
                ((ISupportInitialize)rail).BeginInit();
                grid.Children.Add(rail);
                context.oux(rail);
                // The rail is 4 high with corner radius 2, which is half its height, so both ends
                // come out fully round. The fill in BuildFillBorder uses the same 4 and 2 so the
                // two line up.
                rail.SetValue(Layoutable.HeightProperty, 4d, BindingPriority.Template);
                rail.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
                DynamicResourceExtension railResource = new DynamicResourceExtension("Surface.Elevated.Brush");
                // Border.BackgroundProperty is written to context.i only for the ProvideValue call
                // and set back to null straight after it. The same pattern appears everywhere a
                // dynamic resource is resolved in these builders.
                context.i = Border.BackgroundProperty;
                IBinding railBackground = railResource.ProvideValue(context);
                context.i = null;
                // The background comes from a dynamic resource, so it follows later changes to the
                // "Surface.Elevated.Brush" resource. A brush set once as a fixed value would not.
                AvaloniaObjectExtensions.Bind(rail, Border.BackgroundProperty, railBackground);
                rail.SetValue(Border.CornerRadiusProperty, new CornerRadius(2d, 2d, 2d, 2d), BindingPriority.Template);
                context.b();
                ((ISupportInitialize)rail).EndInit();

                Track track = new Track();
                ((ISupportInitialize)track).BeginInit();
                grid.Children.Add(track);
                context.oux(track);
                // The name is assigned and also registered under the identical string. The
                // templated control finds its parts by this name, so both strings have to stay in
                // step with the name the Slider looks up.
                track.Name = "PART_Track";
                context.k.Register("PART_Track", track);
                // The templated parent here is a Slider. Minimum, Maximum and direction flow from
                // it into the Track through template bindings.
                AvaloniaObjectExtensions.Bind(track, Track.IsDirectionReversedProperty, new TemplateBinding(Slider.IsDirectionReversedProperty).ProvideValue());
                AvaloniaObjectExtensions.Bind(track, Track.MaximumProperty, new TemplateBinding(RangeBase.MaximumProperty).ProvideValue());
                AvaloniaObjectExtensions.Bind(track, Track.MinimumProperty, new TemplateBinding(RangeBase.MinimumProperty).ProvideValue());
                track.SetValue(Track.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                // Only Value is TwoWay. When the Track moves the thumb, the new value is written
                // back to the Slider's Value; the other bindings carry values in one direction
                // only.
                AvaloniaObjectExtensions.Bind(track, Track.ValueProperty, new TemplateBinding(RangeBase.ValueProperty) {
                    Mode = BindingMode.TwoWay
                }.ProvideValue());

                RepeatButton decreaseButton = new RepeatButton();
                ((ISupportInitialize)decreaseButton).BeginInit();
                // The button is attached through Track.DecreaseButtonProperty, so the Track sizes
                // and places it beside the thumb.
                track.SetValue(Track.DecreaseButtonProperty, decreaseButton, BindingPriority.Template);
                context.oux(decreaseButton);
                decreaseButton.Name = "PART_DecreaseButton";
                context.k.Register("PART_DecreaseButton", decreaseButton);
                // The repeat buttons and the thumb below are made non-focusable, so clicking the
                // track area does not move keyboard focus onto them.
                decreaseButton.SetValue(InputElement.FocusableProperty, false, BindingPriority.Template);
                global::Avalonia.Markup.Xaml.Templates.ControlTemplate decreaseTemplate = new global::Avalonia.Markup.Xaml.Templates.ControlTemplate();
                context.oux(decreaseTemplate);
                // The template content is not built here. The factory wraps a pointer to
                // BuildFillBorder together with the current context, and the Border is built when
                // the template is applied.
                decreaseTemplate.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)&BuildFillBorder, context);
                context.b();
                decreaseButton.SetValue(TemplatedControl.TemplateProperty, decreaseTemplate, BindingPriority.Template);
                context.b();
                ((ISupportInitialize)decreaseButton).EndInit();

                RepeatButton increaseButton = new RepeatButton();
                ((ISupportInitialize)increaseButton).BeginInit();
                // Attached the same way as the decrease button. Its template is built inline and
                // points to BuildWhiteBorder2.
                track.SetValue(Track.IncreaseButtonProperty, increaseButton, BindingPriority.Template);
                increaseButton.Name = "PART_IncreaseButton";
                context.k.Register("PART_IncreaseButton", increaseButton);
                increaseButton.SetValue(InputElement.FocusableProperty, false, BindingPriority.Template);
                increaseButton.SetValue(TemplatedControl.TemplateProperty, new global::Avalonia.Markup.Xaml.Templates.ControlTemplate {
                    Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)&BuildWhiteBorder2, context)
                }, BindingPriority.Template);
                ((ISupportInitialize)increaseButton).EndInit();

                Thumb thumb = new Thumb();
                ((ISupportInitialize)thumb).BeginInit();
                // The thumb's size comes from its template, an 8 by 8 ellipse built by
                // BuildDotEllipse2.
                track.SetValue(Track.ThumbProperty, thumb, BindingPriority.Template);
                context.oux(thumb);
                global::Avalonia.Markup.Xaml.Templates.ControlTemplate thumbTemplate = new global::Avalonia.Markup.Xaml.Templates.ControlTemplate();
                context.oux(thumbTemplate);
                thumbTemplate.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)&BuildDotEllipse2, context);
                context.b();
                thumb.SetValue(TemplatedControl.TemplateProperty, thumbTemplate, BindingPriority.Template);
                context.b();
                ((ISupportInitialize)thumb).EndInit();

                // These last two b calls close the track and then the grid, in reverse order of
                // their oux calls.
                context.b();
                ((ISupportInitialize)track).EndInit();
                context.b();
                ((ISupportInitialize)root).EndInit();
                return root;
            }
            
            /// <summary>
            /// Builds the filled part of the rail, on the decrease side of the thumb. Its height 4
            /// and corner radius 2 match the rail so the fill covers it exactly.
            /// </summary>
            public static object BuildFillBorder(IServiceProvider a)
            {
                global::bf.BuildContext<Styles> context = LoadAppStyles(a);
                context.ouw = new Border();
                object root = context.ouw;
                ((ISupportInitialize)root).BeginInit();
                Border fill = (Border)root;
                context.oux(fill);
                fill.SetValue(Layoutable.HeightProperty, 4d, BindingPriority.Template);
                // The right margin of -4 extends the fill 4 past its slot. The thumb dot is 8
                // wide, so the fill reaches the dot's centre, and no gap shows between the fill
                // and the thumb.
                fill.SetValue(Layoutable.MarginProperty, new Thickness(0d, 0d, -4d, 0d), BindingPriority.Template);
                fill.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
                // The fill uses the same "Text.Secondary.Brush" resource as the thumb dot, so the
                // two always share one colour.
                DynamicResourceExtension fillResource = new DynamicResourceExtension("Text.Secondary.Brush");
                context.i = Border.BackgroundProperty;
                IBinding fillBackground = fillResource.ProvideValue(context);
                context.i = null;
                AvaloniaObjectExtensions.Bind(fill, Border.BackgroundProperty, fillBackground);
                fill.SetValue(Border.CornerRadiusProperty, new CornerRadius(2d, 2d, 2d, 2d), BindingPriority.Template);
                context.b();
                ((ISupportInitialize)root).EndInit();
                return root;
            }
            
            /// <summary>
            /// Builds the increase-side part as a plain Border with a fixed immutable brush. No
            /// size is set, so it takes the space the button gives it. The brush is a constant, not
            /// a resource, so it does not follow resource changes.
            /// </summary>
            public static object BuildWhiteBorder2(IServiceProvider a)
            {
                global::bf.BuildContext<Styles> context = LoadAppStyles(a);
                context.ouw = new Border();
                object root = context.ouw;
                ((ISupportInitialize)root).BeginInit();
                ((Border)root).SetValue(Border.BackgroundProperty, new ImmutableSolidColorBrush(16777215u), BindingPriority.Template);
                ((ISupportInitialize)root).EndInit();
                return root;
            }
            
            /// <summary>
            /// Builds the thumb visual as an ellipse. Width and height are both 8, so it is drawn
            /// as a circle.
            /// </summary>
            public static object BuildDotEllipse2(IServiceProvider a)
            {
                global::bf.BuildContext<Styles> context = LoadAppStyles(a);
                context.ouw = new Ellipse();
                object root = context.ouw;
                ((ISupportInitialize)root).BeginInit();
                Ellipse dot = (Ellipse)root;
                context.oux(dot);
                dot.SetValue(Layoutable.WidthProperty, 8d, BindingPriority.Template);
                dot.SetValue(Layoutable.HeightProperty, 8d, BindingPriority.Template);
                // The fill is resolved as a dynamic resource while context.i holds
                // Shape.FillProperty, not a Border property.
                DynamicResourceExtension dotResource = new DynamicResourceExtension("Text.Secondary.Brush");
                context.i = Shape.FillProperty;
                IBinding dotFill = dotResource.ProvideValue(context);
                context.i = null;
                AvaloniaObjectExtensions.Bind(dot, Shape.FillProperty, dotFill);
                context.b();
                ((ISupportInitialize)root).EndInit();
                return root;
            }
            
            /// <summary>
            /// Builds chrome for a content control: one named Border holding a named
            /// ContentPresenter. There are no oux or b calls in this builder.
            /// </summary>
            public static object BuildButtonChrome(IServiceProvider a)
            {
                global::bf.BuildContext<Styles> context = LoadAppStyles(a);
                context.ouw = new Border();
                object root = context.ouw;
                ((ISupportInitialize)root).BeginInit();
                Border layoutRoot = (Border)root;
                layoutRoot.Name = "PART_LayoutRoot";
                context.k.Register("PART_LayoutRoot", layoutRoot);
                layoutRoot.SetValue(Layoutable.MarginProperty, new Thickness(4d, 4d, 4d, 4d), BindingPriority.Template);
                // Background, border brush and thickness are template-bound, so they follow the
                // values set on the templated control. Corner radius, padding and shadow are fixed
                // here.
                AvaloniaObjectExtensions.Bind(layoutRoot, Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty).ProvideValue());
                AvaloniaObjectExtensions.Bind(layoutRoot, Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty).ProvideValue());
                AvaloniaObjectExtensions.Bind(layoutRoot, Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty).ProvideValue());
                layoutRoot.SetValue(Border.CornerRadiusProperty, new CornerRadius(4d, 4d, 4d, 4d), BindingPriority.Template);
                // The padding is 8 left and right and 6 top and bottom, placed between the border
                // and the presented content.
                layoutRoot.SetValue(Decorator.PaddingProperty, new Thickness(8d, 6d, 8d, 6d), BindingPriority.Template);
                // The shadow string is parsed once per build. In the box-shadow format it gives
                // offsets 0 and 2, blur 8 and spread 0.
                layoutRoot.SetValue(Border.BoxShadowProperty, BoxShadows.Parse("0 2 8 0 #40000000"), BindingPriority.Template);

                ContentPresenter presenter = new ContentPresenter();
                ((ISupportInitialize)presenter).BeginInit();
                layoutRoot.Child = presenter;
                presenter.Name = "PART_ContentPresenter";
                context.k.Register("PART_ContentPresenter", presenter);
                global::ControlBindings.e(presenter, BindingPriority.Template, new TemplateBinding(ContentControl.ContentProperty).ProvideValue());
                AvaloniaObjectExtensions.Bind(presenter, ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty).ProvideValue());
                // Text wrapping is set at template priority, and MaxWidth is bound to the
                // templated control's MaxWidth. Together they make text content wrap within that
                // limit instead of growing wider.
                presenter.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap, BindingPriority.Template);
                AvaloniaObjectExtensions.Bind(presenter, Layoutable.MaxWidthProperty, new TemplateBinding(Layoutable.MaxWidthProperty).ProvideValue());
                ((ISupportInitialize)presenter).EndInit();
                ((ISupportInitialize)root).EndInit();
                return root;
            }

            /// <summary>
            /// Variant of BuildButtonChrome that stacks two Borders in one Panel cell. The first
            /// draws the elevated background and the shadow. The second, added later and so drawn
            /// on top, carries a fixed translucent-style brush, the padding and the named
            /// presenter.
            /// </summary>
            public static object BuildPanelChrome(IServiceProvider a)
            {
                global::bf.BuildContext<Styles> context = LoadAppStyles(a);
                context.ouw = new Panel();
                object root = context.ouw;
                ((ISupportInitialize)root).BeginInit();
                Panel panel = (Panel)root;
                context.oux(panel);
                panel.SetValue(Layoutable.MarginProperty, new Thickness(4d, 4d, 4d, 4d), BindingPriority.Template);

                Border shadow = new Border();
                ((ISupportInitialize)shadow).BeginInit();
                // Both Borders bind the same border brush and thickness and use corner radius 4,
                // so their outlines fall on top of each other.
                panel.Children.Add(shadow);
                context.oux(shadow);
                DynamicResourceExtension shadowResource = new DynamicResourceExtension("Surface.Elevated.Brush");
                context.i = Border.BackgroundProperty;
                IBinding shadowBackground = shadowResource.ProvideValue(context);
                context.i = null;
                AvaloniaObjectExtensions.Bind(shadow, Border.BackgroundProperty, shadowBackground);
                AvaloniaObjectExtensions.Bind(shadow, Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty).ProvideValue());
                AvaloniaObjectExtensions.Bind(shadow, Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty).ProvideValue());
                shadow.SetValue(Border.CornerRadiusProperty, new CornerRadius(4d, 4d, 4d, 4d), BindingPriority.Template);
                // The shadow sits on the lower Border only, so it is drawn once, behind the
                // content layer.
                shadow.SetValue(Border.BoxShadowProperty, BoxShadows.Parse("0 2 8 0 #40000000"), BindingPriority.Template);
                context.b();
                ((ISupportInitialize)shadow).EndInit();

                Border content = new Border();
                ((ISupportInitialize)content).BeginInit();
                panel.Children.Add(content);
                // This background is a fixed immutable brush, not a dynamic resource, unlike the
                // shadow layer below it.
                content.SetValue(Border.BackgroundProperty, new ImmutableSolidColorBrush(863027040u), BindingPriority.Template);
                AvaloniaObjectExtensions.Bind(content, Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty).ProvideValue());
                AvaloniaObjectExtensions.Bind(content, Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty).ProvideValue());
                content.SetValue(Border.CornerRadiusProperty, new CornerRadius(4d, 4d, 4d, 4d), BindingPriority.Template);
                content.SetValue(Decorator.PaddingProperty, new Thickness(8d, 6d, 8d, 6d), BindingPriority.Template);

                // The presenter is set up the same way as in BuildButtonChrome, including the
                // registered PART_ContentPresenter name, so both chromes expose the same part.
                ContentPresenter presenter = new ContentPresenter();
                ((ISupportInitialize)presenter).BeginInit();
                content.Child = presenter;
                presenter.Name = "PART_ContentPresenter";
                context.k.Register("PART_ContentPresenter", presenter);
                global::ControlBindings.e(presenter, BindingPriority.Template, new TemplateBinding(ContentControl.ContentProperty).ProvideValue());
                AvaloniaObjectExtensions.Bind(presenter, ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty).ProvideValue());
                presenter.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap, BindingPriority.Template);
                AvaloniaObjectExtensions.Bind(presenter, Layoutable.MaxWidthProperty, new TemplateBinding(Layoutable.MaxWidthProperty).ProvideValue());
                ((ISupportInitialize)presenter).EndInit();
                ((ISupportInitialize)content).EndInit();
                // This b call closes the panel's oux call. The shadow's pair was closed earlier,
                // and the content border has no pair.
                context.b();
                ((ISupportInitialize)root).EndInit();
                return root;
            }
        }
        internal partial class NamespaceInfoProvider : IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            /// <summary>
            /// Maps a string key to a read-only list of namespace infos.
            /// </summary>
            private IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>> namespaceInfoByPrefix;
            /// <summary>
            /// One shared instance, created when the type is first initialised and exposed through
            /// the interface type.
            /// </summary>
            public static IAvaloniaXamlIlXmlNamespaceInfoProvider Default = new NamespaceInfoProvider();
            
            /// <summary>
            /// Pairs a CLR namespace with the name of the assembly it belongs to, in a new info
            /// object.
            /// </summary>
            private static AvaloniaXamlIlXmlNamespaceInfo CreateNamespaceInfo(string clrNamespace, string assemblyName)
            {
                return new AvaloniaXamlIlXmlNamespaceInfo() {
                    ClrNamespace = clrNamespace,
                    ClrAssemblyName = assemblyName
                };
            }
        }
    }
}
