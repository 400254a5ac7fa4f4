/*
 * Supplies item templates for lists in the preferences dialog, building each item's TextBlock in
 * code rather than markup. Each of the three static template fields calls its builder to create a
 * new TextBlock for every item. The builders bind that TextBlock to the item itself, which is its
 * data context. Two of them also bind to data found on an ancestor control, and pass the combined
 * values to a multi-value converter that produces the displayed text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Platform.Storage;
using RALBENOR.Models;
using RALBENOR.Utils;
using OxyPlot;
using OxyPlot.Series;
using ReactiveUI;
using System;
using System.Collections.Concurrent;
using System.Reactive;
using System.Reactive.Concurrency;
using ComboBox = Avalonia.Controls.ComboBox;
using RALBENOR.Pages.Converters;
using Button = Avalonia.Controls.Button;
using ListBox = Avalonia.Controls.ListBox;
using TextBox = Avalonia.Controls.TextBox;
using TextBlock = Avalonia.Controls.TextBlock;
using RalbenorComboBox = RALBENOR.Avalonia.Views.Controls.RalbenorComboBox;
using RALBENOR.Avalonia;
using DeviceId;
using DORMEREL.Devices;
using RALBENOR.Audio;
using RALBENOR.Data;
using RALBENOR.Fixtures.DBNew;
using RALBENOR.GDTF;
using RALBENOR.Output;

namespace RALBENOR.Dialogs
{
    /// <summary>
    /// Preferences dialog window
    /// </summary>
    public partial class PreferencesDialog : Window, IAvaloniaDialogWindowSizeWorkaround
    {
        /// <summary>
        /// Both template arguments are ignored, and the builder runs once per item, so no TextBlock
        /// is ever shared between items. The field is static, so every dialog instance shares the
        /// one template.
        /// </summary>
        private static readonly FuncDataTemplate<object> TranslatedItemTemplate =
            new FuncDataTemplate<object>((_, _) => BuildTranslatedItem());

        private static readonly FuncDataTemplate<object> AudioInputItemTemplate =
            new FuncDataTemplate<object>((_, _) => BuildAudioInputItem());

        private static readonly FuncDataTemplate<object> TriggerModeItemTemplate =
            new FuncDataTemplate<object>((_, _) => BuildTriggerModeItem());

        /// <summary>
        /// Item showing the translated name of an option in the primary text colour.
        /// </summary>
        private static TextBlock BuildTranslatedItem()
        {
            var textBlock = new TextBlock
            {
                Margin = new Thickness(2, 2, 2, 2)
            };
            // A dynamic resource binding re-reads "Text.Primary.Brush" whenever that resource
            // changes, so the item's colour follows a theme switch while the list is open.
            textBlock.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text.Primary.Brush"));
            // The path is relative to the item, so the item must expose a Translation property to
            // show any text.
            textBlock.Bind(TextBlock.TextProperty, new Binding("Translation"));
            return textBlock;
        }

        /// <summary>
        /// Item for the audio input list; the "no input" entry is shown localized.
        /// </summary>
        private static TextBlock BuildAudioInputItem()
        {
            var textBlock = new TextBlock();
            // The converter receives three values in this order: the item itself (the empty
            // Binding), the NoInputName constant, and the localized "AudioNoInput" string. That
            // string is read from the DataContext of the nearest RalbenorComboBox ancestor.
            var multiBinding = new MultiBinding
            {
                Converter = LocalizedSentinelMultiConverter.Instance,
                Bindings =
                {
                    new Binding(),
                    new Binding { Source = AudioConfig.NoInputName },
                    new Binding("DataContext.LocalizationStrings[AudioNoInput]")
                    {
                        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                        {
                            AncestorType = typeof(RalbenorComboBox)
                        }
                    }
                }
            };
            textBlock.Bind(TextBlock.TextProperty, multiBinding);
            return textBlock;
        }

        /// <summary>
        /// Item for the trigger mode list, localized by key.
        /// </summary>
        private static TextBlock BuildTriggerModeItem()
        {
            var textBlock = new TextBlock();
            // The converter receives the localization string table from the nearest Window
            // ancestor's DataContext and then the item itself. It also gets "TriggerMode" as its
            // parameter.
            var multiBinding = new MultiBinding
            {
                Converter = LocalizedKeyMultiConverter.Instance,
                ConverterParameter = "TriggerMode",
                Bindings =
                {
                    new Binding("DataContext.Localization.Strings")
                    {
                        // The ancestor lookup resolves only once the TextBlock is attached beneath
                        // a Window. Until then, this binding has no value to pass to the
                        // converter.
                        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                        {
                            AncestorType = typeof(Window)
                        }
                    },
                    new Binding(".")
                }
            };
            textBlock.Bind(TextBlock.TextProperty, multiBinding);
            return textBlock;
        }
    }
}
