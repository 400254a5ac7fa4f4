/*
 * Preferences dialog window that owns its view model, loads its XAML layout and chooses which
 * settings page is shown. The constructor clears the displayed settings, rebuilds the preference
 * tabs, then shows the VST plugin chain tab. Closing the parent window disposes the view model's
 * settings.
 */
using Avalonia.Controls;
using HarfBuzzSharp;
using Sentry;
using System.Text.Json;
using System.Timers;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using ReactiveUI;
using Avalonia.ReactiveUI;
using System.Net.Http;
using System.Linq.Expressions;
using System.Reactive.Disposables;
using Avalonia.Collections;
using System.Collections.Concurrent;
using System.Threading.Channels;
using System.IO.Compression;
using DeviceId;
using RALBENOR.Audio;
using RALBENOR.Avalonia.ViewModels;
using RALBENOR.Data;
using RALBENOR.Dialogs;
using RALBENOR.Utils;
using DORMEREL.Devices;
using RalvoVo.Contracts;
using RALBENOR.Output;
using DynamicData;
using RALBENOR.Data.Fixtures;
using RALBENOR.Fixtures.DBNew;
using Microsoft.Extensions.DependencyInjection;
using Avalonia.Platform.Storage;
using ChannelFunction = RALBENOR.Fixtures.DBNew.ChannelFunctions.ChannelFunction;
using ReflectionBinding = Avalonia.Data.Binding;


namespace RALBENOR.Dialogs;

public partial class PreferencesDialog : Window, IAvaloniaDialogWindowSizeWorkaround
{
    /// <summary>
    /// Created with the dialog, so each dialog instance has its own view model for the constructor
    /// and close handler.
    /// </summary>
    public PreferencesDialogViewModel ViewModel { get; } = new();

    public PreferencesDialog()
    {
        AvaloniaXamlLoader.Load(this);
        // Null is pushed first so no settings page is displayed while the tabs are rebuilt. The
        // plugin chain tab is pushed only afterwards.
        ViewModel.SettingsDisplaying.OnNext(null);
        RebuildPreferenceTabs();

        ViewModel.SettingsDisplaying.OnNext(VstPluginChainTabeViewModel);
    }

    /// <summary>
    /// Runs when the parent window closes, not when this dialog closes.
    /// </summary>
    void IAvaloniaDialogWindowSizeWorkaround.OnParentWindowClosed()
    {
        ViewModel.SettingsDispose();
    }

    // Item template showing an entry's translated label in the primary text colour.
    private static IDataTemplate CreateTranslationTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var textBlock = new TextBlock { Margin = new Thickness(2, 2, 2, 2) };
            // A resource observable keeps the brush updated if the Text.Primary.Brush resource
            // changes later.
            textBlock.Bind(TextBlock.ForegroundProperty, textBlock.GetResourceObservable("Text.Primary.Brush"));
            // A reflection binding reads Translation from any item type, because the template
            // accepts object.
            textBlock.Bind(TextBlock.TextProperty, new ReflectionBinding("Translation"));
            return textBlock;
        });
    }
}
