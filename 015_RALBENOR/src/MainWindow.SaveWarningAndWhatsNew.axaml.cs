/*
 * Handles the window's close confirmation and its one-time "what's new" notes, and builds brushes,
 * panels and template parts in code. On close, a yes/no/cancel dialog either saves the show and
 * closes, closes without saving, or leaves the window open. The what's-new flow asks a service for
 * pending notes, shows them when the UI is idle, and always completes `_whatsNewShown` so anything
 * awaiting it is released. The remaining factories create template pieces whose values come from
 * bindings to resources, the templated parent or the DataContext rather than fixed values.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using RALBENOR.Audio;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.Controls;
using RALBENOR.Avalonia.Rendering;
using RALBENOR.Controller;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models;
using RALBENOR.Data.Services;
using RALBENOR.Dialogs;
using RALBENOR.Fixtures;
using RALBENOR.Fixtures.Controller.ViewModels;
using RALBENOR.Helpers;
using RALBENOR.Midi.Services;
using RALBENOR.Models;
using RALBENOR.Output;
using RALBENOR.Rendering.Passes;
using RALBENOR.Services;
using RALBENOR.ViewModels;
using RALBENOR.Views.Dialogs;
using RALBENOR.Windows;
using RalvoVo.Contracts.Models;
using RalvoVo.Contracts.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using OxyPlot;
using Splat;
using AvaloniaBinding = Avalonia.Data.Binding;
using TemplateBinding = Avalonia.Data.TemplateBinding;
using Orientation = Avalonia.Layout.Orientation;

namespace RALBENOR
{
    public partial class MainWindow : Window
    {
        private async Task ShowSaveWarning()
        {
            var logger = App.ServiceProvider.GetRequiredService<IRalbenorLogger>();
            var message = _luceService.Localization.FindLocalizedStringOrReturnTheKey("SaveShow");
            var footneote = _luceService.Localization.FindLocalizedStringOrReturnTheKey("OverwriteCurrentShowBeforeExit");
            var dialogmanager = App.ServiceProvider.GetRequiredService<IDialogManager>();
            // Cleared before the dialog opens so an earlier answer cannot carry over; only the No
            // branch sets it back to true.
            _closeConfirmed = false;
            // ConfigureAwait(true) resumes on the captured context, so CloseWindow and the later
            // UI work run back on the UI thread.
            var result = await dialogmanager.ShowYesNoCancelDialogAsync(message, footneote, CancellationToken.None, true).ConfigureAwait(true);

            logger.LogInfo($"Save show request should be here {result}");
            // Any other result, such as Cancel, falls through without calling CloseWindow, so the
            // window stays open.
            if (result is DialogResult.Yes)
            {
                // The save is awaited to completion before CloseWindow, so the window does not
                // close while the show is still being written.
                await _luceService.SaveForCloseAsync().ConfigureAwait(true);
                logger.LogInfo("SaveForCloseAsync completed");
                CloseWindow();
            }
            else if (result is DialogResult.No)
            {
                _closeConfirmed = true;
                CloseWindow();
            }
        }

        private async Task RunWhatsNewWindow()
        {
            try
            {
                var whatsNewService = App.ServiceProvider.GetRequiredService<IWhatsNewService>();
                // Passing the shutdown token lets a close request during the lookup end this flow
                // through the OperationCanceledException handler below.
                var nextMessage = await whatsNewService.FindNotesToShowAsync(_shutdownCts.Token).ConfigureAwait(true);
                // A null result means there are no notes to show, so no window is created.
                if (nextMessage != null)
                {
                    var window = new WhatsNewWindow(new WhatsNewWindowViewModel(nextMessage));
                    await App.ServiceProvider.GetRequiredService<IDialogService>().ShowWhenIdleAsync(window).ConfigureAwait(true);
                }
            }
            catch (OperationCanceledException)
            {
                // It's okay! Someone has already told us to shut down while we were trying to figure out and show the
                // window -- we go ahead a close without looking back
            }
            catch (Exception e)
            {
                // Other failures are logged rather than rethrown, so a broken notes lookup does
                // not stop the main window.
                var logger = App.ServiceProvider.GetRequiredService<IRalbenorLogger>();
                logger.LogException(e);
            }
            finally
            {
                // Runs on success, cancellation and failure alike; TrySetResult does not throw if
                // the source has already been completed.
                _whatsNewShown.TrySetResult();
            }
        }

        /// <summary>
        /// Opacity is applied on top of the resource colour, so index 1, for example, is Yellow.500
        /// drawn at 20% opacity; indices 0–2 are yellow at rising strength and 3–4 are red.
        /// </summary>
        private SolidColorBrush[] CreateTintBrushes() => new[]
        {
            CreateTintBrush("Yellow.500", 0.1),
            CreateTintBrush("Yellow.500", 0.2),
            CreateTintBrush("Yellow.500", 0.3),
            CreateTintBrush("Red.500", 0.2),
            CreateTintBrush("Red.500", 0.3),
        };

        private SolidColorBrush CreateTintBrush(string colorKey, double opacity)
        {
            var brush = new SolidColorBrush();
            // Binding to the resource observable, instead of reading the colour once, lets the
            // brush follow later changes to that resource.
            brush.Bind(SolidColorBrush.ColorProperty, this.GetResourceObservable(colorKey));
            brush.Opacity = opacity;
            return brush;
        }

        private static VirtualizingStackPanel CreateVerticalItemsPanel()
        {
            return new VirtualizingStackPanel { Orientation = Orientation.Vertical };
        }

        /// <summary>
        /// These TemplateBindings only resolve when the presenter sits inside a control template,
        /// where they forward the templated ContentControl's padding, alignment, content and
        /// content template.
        /// </summary>
        private static ContentPresenter CreateContentPresenter()
        {
            var presenter = new ContentPresenter();
            presenter.Bind(ContentPresenter.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
            presenter.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
            presenter.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
            return presenter;
        }

        private ItemsControl CreateFixtureRow()
        {
            var items = new ItemsControl
            {
                Margin = FixturePanelMetrics.RowGapMargin,
                ItemTemplate = this.FindResource("FixturePanelTemplate") as IDataTemplate,
                ItemsPanel = new FuncTemplate<Panel>(() => new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = FixturePanelMetrics.FixtureGap,
                }),
            };
            // The path is resolved against the row's DataContext, which must expose a Fixtures
            // collection.
            items.Bind(ItemsControl.ItemsSourceProperty, new AvaloniaBinding("Fixtures"));
            return items;
        }

        private static Border CreateRoundedBackground()
        {
            var border = new Border { CornerRadius = new CornerRadius(2) };
            border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            return border;
        }

        private static WrapPanel CreateTagWrapPanel()
        {
            return new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                ItemSpacing = 4,
                LineSpacing = 4,
            };
        }
    }
}
