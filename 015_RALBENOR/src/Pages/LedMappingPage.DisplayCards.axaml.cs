/*
 * Builds, in code, the visual tree for one external display entry on the LED mapping page, and the
 * text for each of its resolution choices. BuildDisplayCard creates a clickable card with an icon,
 * a name, info text and a resolution combo box, then adds a merge-canvases row below it. Most
 * bindings resolve against the display item's own DataContext. Tooltips and labels reach up
 * through reflection bindings to the DataContext of the enclosing UserControl. The combo box's
 * item template calls BuildResolutionOptionText with the same service provider, so that provider
 * must stay usable for every item it builds.
 */
using System;
using System.ComponentModel;
using System.Reactive.Disposables;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.Layout;
using Avalonia.Styling;
using Avalonia.Utilities;
using RALBENOR.ViewModels;
using Avalonia.ReactiveUI;

namespace RALBENOR.Pages
{
    public partial class LedMappingPage : global::Avalonia.ReactiveUI.ReactiveUserControl<RALBENOR.ViewModels.LedMappingPageViewModel>
    {
        private partial class PageTemplates
        {
            public static object BuildDisplayCard(IServiceProvider serviceProvider)
            {
                // The service provider must supply an IRootObjectProvider whose root is a
                // LedMappingPage, or this cast throws; the page is needed only to reach its press
                // handler for the card.
                var page = (LedMappingPage)((IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))).RootObject;

                var root = new StackPanel
                {
                    Orientation = Orientation.Vertical,
                    Spacing = 4d,
                };

                var card = new Border { Classes = { "display-card" } };
                // The "active" style class is added or removed as the item's IsActive value
                // changes, so card styling follows the bound state.
                card.BindClass("active", new Binding("IsActive"), null);
                // Direct plus Bubble means presses on the border and presses bubbling up from its
                // children both reach the page handler; with handledEventsToo false, a press that
                // a child has already marked handled does not.
                card.AddHandler(
                    InputElement.PointerPressedEvent,
                    page.OnExternalDisplayCardPressed,
                    RoutingStrategies.Direct | RoutingStrategies.Bubble,
                    false
                );
                root.Children.Add(card);

                // The Auto,*,Auto columns hold the icon, then the text (which takes all the
                // leftover width and is trimmed), then the combo box at its natural width.
                var cardGrid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                card.Child = cardGrid;

                var icon = new PathIcon
                {
                    Margin = new Thickness(0, 0, 12, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Width = 16,
                    Height = 14,
                };
                Grid.SetColumn(icon, 0);
                // The converter is looked up once, when the card is built; if the
                // IconTypeToGeometryConverter resource is missing, building the card fails rather
                // than just showing no icon.
                icon[!PathIcon.DataProperty] = new Binding("Icon")
                {
                    Converter = (IValueConverter)new StaticResourceExtension("IconTypeToGeometryConverter").ProvideValue(serviceProvider),
                };
                cardGrid.Children.Add(icon);

                var textPanel = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Orientation = Orientation.Vertical,
                    Spacing = 2,
                };
                Grid.SetColumn(textPanel, 1);
                cardGrid.Children.Add(textPanel);

                var nameText = new TextBlock
                {
                    FontSize = 12,
                    TextWrapping = TextWrapping.NoWrap,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                // A dynamic resource is used so the brush follows resource changes, such as a
                // theme switch, after the card is built.
                nameText[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("Text.Primary.Brush");
                nameText[!TextBlock.TextProperty] = new Binding("DisplayName");
                // The tooltip repeats the name because character trimming can cut the visible text
                // short.
                nameText[!ToolTip.TipProperty] = new Binding("DisplayName");
                textPanel.Children.Add(nameText);

                var infoText = new TextBlock
                {
                    FontSize = 10,
                    TextWrapping = TextWrapping.NoWrap,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                infoText[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("Text.Secondary.Brush");
                infoText[!TextBlock.TextProperty] = new Binding("Info");
                infoText[!ToolTip.TipProperty] = new Binding("Info");
                textPanel.Children.Add(infoText);

                var resolutionBox = new global::RALBENOR.Avalonia.Views.Controls.RalbenorComboBox
                {
                    Margin = new Thickness(10, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Classes = { "xs" },
                    Style = global::RALBENOR.Avalonia.Views.Controls.RalbenorComboBoxStyle.SettingInputBlock,
                    ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)BuildResolutionOptionText(serviceProvider)),
                };
                AutomationProperties.SetAutomationId(resolutionBox, "Led.Display.Resolution");
                Grid.SetColumn(resolutionBox, 2);
                resolutionBox[!ItemsControl.ItemsSourceProperty] = new Binding("ResolutionOptions");
                // TwoWay writes the user's choice back to SelectedResolution, so changing the
                // selection updates the item's view model as well as the box.
                resolutionBox[!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedResolution")
                {
                    Mode = BindingMode.TwoWay,
                };
                // The card's DataContext is the display item, so this path climbs to the nearest
                // UserControl to read its view model's localization strings by key.
                resolutionBox[!ToolTip.TipProperty] = new ReflectionBindingExtension("$parent[UserControl].DataContext.LocalizationStrings[LedOutputResolutionToolTip]")
                {
                    Mode = BindingMode.OneWay,
                }.ProvideValue(serviceProvider);
                cardGrid.Children.Add(resolutionBox);

                var mergeGrid = new Grid
                {
                    Margin = new Thickness(10, 0, 10, 0),
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                };
                // The merge row exists in the tree for every card but is shown only while IsActive
                // is true.
                mergeGrid[!Visual.IsVisibleProperty] = new Binding("IsActive");
                root.Children.Add(mergeGrid);

                var mergeText = new TextBlock
                {
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Classes = { "centered", "info" },
                };
                Grid.SetColumn(mergeText, 0);
                // This path goes through Localization.Strings, while the resolution bindings use
                // LocalizationStrings; both are resolved by reflection at runtime on the
                // UserControl's DataContext.
                mergeText[!TextBlock.TextProperty] = new ReflectionBindingExtension("$parent[UserControl].DataContext.Localization.Strings[MergeCanvases]")
                    .ProvideValue(serviceProvider);
                mergeGrid.Children.Add(mergeText);

                var mergeToggle = new global::RALBENOR.Avalonia.RalbenorToggle
                {
                    Height = 22,
                    HorizontalAlignment = HorizontalAlignment.Right,
                };
                AutomationProperties.SetAutomationId(mergeToggle, "Led.Display.MergeCanvases");
                Grid.SetColumn(mergeToggle, 1);
                mergeToggle[!Layoutable.WidthProperty] = new DynamicResourceExtension("ToggleSwitchWidth");
                // TwoWay keeps the toggle's state and the item's MergeAllCanvases in step in both
                // directions.
                mergeToggle[!global::RALBENOR.Avalonia.RalbenorToggle.EnabledProperty] = new Binding("MergeAllCanvases")
                {
                    Mode = BindingMode.TwoWay,
                };
                mergeToggle[!ToolTip.TipProperty] = new ReflectionBindingExtension("$parent[UserControl].DataContext.Localization.Strings[MergeCanvasesTip]")
                {
                    Mode = BindingMode.OneWay,
                }.ProvideValue(serviceProvider);
                mergeGrid.Children.Add(mergeToggle);

                return root;
            }

            public static object BuildResolutionOptionText(IServiceProvider serviceProvider)
            {
                var textBlock = new TextBlock();

                // The converter receives the bound values together with the key
                // "LedPreviewResolution" as its parameter and produces the text for one option.
                var resolutionText = new MultiBinding
                {
                    Converter = (IMultiValueConverter)global::RALBENOR.Pages.Converters.LocalizedKeyMultiConverter.Instance,
                    ConverterParameter = "LedPreviewResolution",
                };
                // The order in which bindings are added sets their position in the converter's
                // value array: the localization strings come first and the option's Label second.
                resolutionText.Bindings.Add(
                    new ReflectionBindingExtension("$parent[UserControl].DataContext.LocalizationStrings").ProvideValue(serviceProvider)
                );
                // Label is read from the combo item's own DataContext, which is the resolution
                // option and not the display item.
                resolutionText.Bindings.Add(new Binding("Label"));

                textBlock[!TextBlock.TextProperty] = resolutionText;
                return textBlock;
            }
        }
    }
}
