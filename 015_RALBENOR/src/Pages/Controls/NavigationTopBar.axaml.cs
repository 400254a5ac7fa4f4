/*
 * Builds the window's custom top bar: it loads the XAML, lets the menu-bar area drag the window or
 * toggle maximize on double-click, and slides the tab underline toward the help button while the
 * underline carries the edit-active class. Helper methods hook view-model and layout property
 * changes to place the underline under the selected tab, to pass the breadcrumb width to the view
 * model, and to keep the parent grid's margin and caption heights in line with the maximized
 * state. Positions are read through dispatcher posts at Loaded priority so that layout has settled
 * first. Button handlers open context menus, toggle the help popup, or run the screenshot feedback
 * flow.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Chrome;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RALBENOR.Avalonia.Converters;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Services;
using RALBENOR.Dialogs;
using RALBENOR.Models;
using RALBENOR.Services;
using RALBENOR.Services.Cloud;
using RALBENOR.ViewModels;
using RALBENOR.Utils;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using Avalonia.Markup.Xaml;

namespace RALBENOR.Pages.Controls
{
    public partial class NavigationTopBar : UserControl
    {
        public NavigationTopBar()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Named controls can only be found after the XAML load, so the lookups and wiring must
        /// follow it. The null-forgiving lookups assume the XAML declares all three names.
        /// </summary>
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);

            var underlineBorder = this.FindControl<ContinuousTabBorder>("TabUnderlineBorder")!;
            var menuBar = this.FindControl<Panel>("AppMenuBar")!;
            var helpButton = this.FindControl<Button>("HelpMenuButton")!;

            VmTransform(helpButton, underlineBorder);

            menuBar.PointerPressed += (s, e) =>
            {
                if (!e.GetCurrentPoint(menuBar).Properties.IsLeftButtonPressed)
                    return;

                if (e.ClickCount == 2)
                {
                    // Double-click to maximize/restore
                    var window = TopLevel.GetTopLevel(this) as Window;
                    if (window != null)
                    {
                        window.WindowState =
                            window.WindowState == WindowState.Maximized
                                ? WindowState.Normal
                                : WindowState.Maximized;
                    }
                }
                else
                {
                    var window = TopLevel.GetTopLevel(this) as Window;
                    // start a normal drag window 
                    window?.BeginMoveDrag(e);
                }
            };
        }

        private void WireActiveTabTracking()
        {
            var topBar = this.FindControl<Panel>("AppMenuBar")!;
            var border = this.FindControl<ContinuousTabBorder>("TabUnderlineBorder")!;

            // Maps the 5 active tabs to their buttons, in order
            var buttons = new[]
            {
                this.FindControl<Button>("TabShows"),           // 0
                this.FindControl<Button>("TabOutputs"),         // 1
                this.FindControl<Button>("TabOutputConfig"),    // 2
                this.FindControl<Button>("TabFixtureSetting"),  // 3
                this.FindControl<Button>("TabInsideMix")        // 4
            };

            // Hides the underline when the index has no button. Otherwise it maps the button's
            // top-left corner into the top bar's coordinates. For example, a button at X 120 with
            // width 80 gives TabLeft 120 and TabRight 200, with TabTop at its Y.
            void UpdateBorder(int activeIndex)
            {
                // Out of range = edit mode or no active tab → ensure the border is hidden
                if (activeIndex < 0 || activeIndex >= buttons.Length || buttons[activeIndex] == null)
                {
                    border.HasActiveTab = false;
                    return;
                }

                // Get X position relative to top bar
                var buttonPos = buttons[activeIndex]!.TranslatePoint(new Point(0, 0), topBar);
                // TranslatePoint yields null when the two controls share no visual tree, so the
                // underline is hidden rather than left at a stale spot.
                if (!buttonPos.HasValue) { border.HasActiveTab = false; return; }

                border.HasActiveTab = true;
                border.TabLeft = buttonPos.Value.X;
                border.TabRight = buttonPos.Value.X + buttons[activeIndex]!.Bounds.Width;
                border.TabTop = buttonPos.Value.Y;
            }

            void Refresh()
            {
                // Wait for the layout to update
                if (this.DataContext is IMainWindowViewModel vm)
                {
                    // Posting at Loaded priority defers the read until pending layout has run, so
                    // Bounds and TranslatePoint reflect the new tab rather than the previous one.
                    Dispatcher.UIThread.Post(() =>
                    {
                        UpdateBorder(vm.TabSelectedIndex);
                    }, DispatcherPriority.Loaded);
                }
            }

            // This view-model hook is attached only if a DataContext is already set when wiring
            // runs. Refresh itself re-reads the DataContext on every call.
            if (this.DataContext is IMainWindowViewModel mainVm)
            {
                // Update when tab changes
                mainVm.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(IMainWindowViewModel.TabSelectedIndex))
                        Refresh();
                };
            }

            // Update when the localization bindings are resolved
            this.PropertyChanged += (s, e) =>
            {
                // Changes to Foreground and Bounds on this control trigger a re-measure, because
                // label widths, and so tab positions, shift when localized text arrives.
                if (e.Property == TemplatedControl.ForegroundProperty ||
                    e.Property == Visual.BoundsProperty)
                {
                    Refresh();
                }
            };

            // Update when the top bar is resized
            topBar.PropertyChanged += (s, e) =>
            {
                if (e.Property == Visual.BoundsProperty)
                    Refresh();
            };

            // Initial placement for whatever tab is selected when wiring happens.
            Refresh();
        }

        private void WireBreadcrumbStage(StackPanel breadcrumbPanel)
        {
            void UpdateStage()
            {
                // The check is on the concrete MainWindowViewModel type, not the interface, so any
                // other DataContext gets no breadcrumb update.
                if (this.DataContext is MainWindowViewModel vm)
                    vm.UpdateBreadcrumbStage(breadcrumbPanel.Bounds.Width);
            }

            breadcrumbPanel.PropertyChanged += (s, e) =>
            {
                if (e.Property == Visual.BoundsProperty)
                    UpdateStage();
            };

            // A new DataContext gets the current width once layout has run, since no Bounds change
            // may follow it.
            this.DataContextChanged += (s, e) =>
                Dispatcher.UIThread.Post(UpdateStage, DispatcherPriority.Loaded);
        }

        private void WatchWindowState(Action<double> VmApply)
        {
            // The window is looked up once. If the control is not yet inside a window, nothing is
            // hooked.
            var window = TopLevel.GetTopLevel(this) as Window;
            if (window != null)
            {
                window.PropertyChanged += (s, e) =>
                {
                    if (e.Property == Window.WindowStateProperty)
                        WireMaximizedPadding();
                };

                // A zero width means the window has not been laid out yet, so the first apply
                // waits for Opened.
                if (window.Bounds.Width > 0)
                    WireMaximizedPadding();
                else
                    window.Opened += (s, e) => WireMaximizedPadding();
            }
        }

        /// <summary>
        /// True maps to the lighter of the two colour strings, and false maps to the darker grey.
        /// </summary>
        private static object CreateActiveColorConverter()
        {
            return new GenericBooleanConverter()
            {
                TrueValue = "#eeeeee",
                FalseValue = "#555555"
            };
        }
        private void VmTransform(Button helpButton, ContinuousTabBorder underlineBorder)
        {
            // An empty string is no transform to the parser (it throws); "none" is the identity.
            var underlineTransform = (TransformOperations.Parse("none"));
            underlineBorder.RenderTransform = underlineTransform;

            void UpdateUnderlineTransform()
            {
                // Shifts the underline by the help button's X offset while it carries edit-active,
                // and back to zero otherwise. For example, a help button at X 640 gives
                // translateX(640px).
                double targetX = underlineBorder.Classes.Contains("edit-active")
                    ? helpButton.Bounds.X
                    : 0;

                // Invariant formatting keeps a fractional value such as 640.5 written with a dot,
                // even under cultures that use a decimal comma.
                underlineBorder.RenderTransform =
                TransformOperations.Parse(
                    FormattableString.Invariant($"translateX({targetX}px)"));
            }
            // Original (initial) binding
            if (this.DataContext is IMainWindowViewModel mainVm)
            {
                // The view model keeps no list of active tabs; a change of the selected tab stands for it.
                mainVm.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(IMainWindowViewModel.TabSelectedIndex))
                        UpdateUnderlineTransform();
                };
            }

            // Re-evaluated whenever the help button moves or resizes, since its X is the target
            // offset.
            helpButton.GetObservable(Visual.BoundsProperty)
                .Subscribe(_ => UpdateUnderlineTransform());
        }


        /// <summary>
        /// Opens the sender's own context menu anchored to the sender, so a normal click shows it.
        /// </summary>
        private void Capture_Click(object? sender, RoutedEventArgs e)
        {
            ((Control)sender!)?.ContextMenu?.Open(((Control)sender!));

        }



        private void HelpMenuButton_Click(object? sender, RoutedEventArgs e)
        {
            ((Control)sender!)?.ContextMenu?.Open(((Control)sender!));

        }

        /// <summary>
        /// Disabling the sender stops repeat clicks from starting a second capture and dialog. The
        /// finally block re-enables it on every path, including the early return and any exception.
        /// </summary>
        private async void Feedback_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is Control c) c.IsEnabled = false;
            try
            {
                var window = TopLevel.GetTopLevel(this) as Window;
                if (window is null) return;

                // Close the menu first, otherwise it gets captured in the screenshot.
                var btn = this.FindControl<Button>("OverflowMenuButton");
                btn?.Flyout?.Hide();

                // let the UI render once without the menu
                await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);
                // capture window
                var bytes = await ScreenshotCapture.CaptureWindowAsync(window);

                // Services are resolved from the app container after the capture. A missing
                // registration throws, and the button is still re-enabled by the finally block.
                var cloud = App.Services.GetRequiredService<IRalvoVoService>();
                var queue = App.Services.GetRequiredService<PendingFeedbackQueue>();
                var settings = App.Services.GetRequiredService<IAppSettings>();
                var notification = App.Services.GetRequiredService<INotificationService>();
                var loc = App.Services.GetRequiredService<ILocalizationViewModel>(); 
                var archive = App.Services.GetRequiredService<IShowArchive>();      
                var showManager = App.Services.GetRequiredService<IShowManager>();  
                var logger = App.Services.GetRequiredService<IRalbenorLogger>();

                var dialogVm = new FeedbackDialogViewModel(bytes, cloud, queue, settings, notification,loc, archive, showManager, logger);

                // create the view and connect the VM
                var dialog = new FeedbackDialog
                {
                    DataContext = dialogVm
                };

                // dialog service show dialog
                var dialogService = App.Services.GetRequiredService<IDialogService>();
                // The button stays disabled until the dialog task completes.
                await dialogService.ShowAsync(dialog);
            }
            finally
            {
                if (sender is Control c2) c2.IsEnabled = true;
            }
        }

        private void OverflowMenuButton_Click(object? sender, RoutedEventArgs e)
        {
            ((Control)sender!)?.ContextMenu?.Open(((Control)sender!));
        }

        private void HelpButton_ClickOpenPopup(object? sender, RoutedEventArgs e)
        {
            var popup = this.FindControl<Popup>("HelpPopup");
            // Toggles the popup, so a second click closes it.
            popup!.IsOpen = !popup!.IsOpen;
        }

        private void OverflowMenuButton_Click_2(object? sender, RoutedEventArgs e)
        {
            ((Control)sender!)?.ContextMenu?.Open(((Control)sender!));
        }

        private void WireMaximizedPadding()
        {
            var window = TopLevel.GetTopLevel(this) as Window;
            if (window == null) return;

            // A maximized window extends past the screen by OffScreenMargin. Giving the parent
            // Grid that margin pulls the content back on-screen, and any other state resets it to
            // zero. The margin only takes effect when the direct parent is a Grid.
            void Apply()
            {
                // In the "Maximized" state, pull the frame inside so there is
                // no white line on the right and at the top
                Thickness margin = window.WindowState == WindowState.Maximized
                    ? window.OffScreenMargin
                    : new Thickness(0);

                // The parent Grid takes the margin
                if (this.Parent is Grid rootGrid)
                    rootGrid.Margin = margin;

                // Caption buttons and title bar are 46 high
                var captionButtons = window.FindDescendantOfType<CaptionButtons>();
                // The caption buttons and their TitleBar ancestor are fixed at 46 to match the
                // bar. Each one is skipped if it is not found in the window's tree.
                if (captionButtons != null)
                    captionButtons.Height = 46;

                var titleBar = captionButtons?.FindAncestorOfType<TitleBar>();
                if (titleBar != null)
                    titleBar.Height = 46;
            }

            // Apply reruns on any change of window state or off-screen margin, since the margin
            // can update separately from the state switch.
            window.GetObservable(Window.WindowStateProperty)
                .Subscribe(_ => Apply());

            window.GetObservable(Window.OffScreenMarginProperty)
                .Subscribe(_ => Apply());

            Apply();
        }
    }
}
