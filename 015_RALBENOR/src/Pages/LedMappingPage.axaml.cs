using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using ColorPickerPopup = RALBENOR.Avalonia.Views.ColorDropdownPopup;
using Avalonia.ReactiveUI;
using ReactiveUI;
using RALBENOR.ViewModels;
using RALBENOR.Utils;
using RALBENOR.Avalonia.Views;
using RALBENOR.Avalonia.Tutorial;
using RALBENOR.Avalonia.Tutorial.Definitions;
using Microsoft.Extensions.DependencyInjection;
using RALBENOR.Data;
using RALBENOR.ViewModels.Controls.LedMapping;
using RALBENOR.Services;
using RalvoVo.Contracts.Analytics;

namespace RALBENOR.Pages
{
    public partial class LedMappingPage : ReactiveUserControl<LedMappingPageViewModel>
    {
        private Popup? _colorDropdownPopup;
        private ColorPickerPopup? _colorDropdown;
        private PropertyChangedEventHandler? _colorModeChangedHandler;
        private INotifyPropertyChanged? _subscribedViewModel;
        private ITutorialService? _tutorialService;

        // The id the tutorial settings keep the LED mapping tour's completion under.
        private const string TutorialPageId = "LedMapping";
        private IDisposable? _visibilitySubscription;
        private readonly ScrollViewer _leftPanelScrollViewer;

        public LedMappingPage()
        {
            InitializeComponent();
            
            // Observe IsVisible changes to detect navigation
            _visibilitySubscription = this.GetObservable(IsVisibleProperty)
                .Subscribe(isVisible => SetLedMappingVisible(isVisible));
            
            // Track whether the focus is within the sidebar
            _leftPanelScrollViewer = this.FindControl<ScrollViewer>("LeftPanelScrollViewer");
            _leftPanelScrollViewer.GotFocus += OnSidebarGotFocus;
            _leftPanelScrollViewer.LostFocus += OnSidebarLostFocus;

            // The scene tiles and the group rows are built in code.
            ShowScenesAsList(false);
            this.FindControl<ItemsControl>("GroupsList")!.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildGroupItem(), true);
        }

        private IDisposable? _sceneViewModeSubscription;

        /// <summary>The scene lists' tiles as list rows or as grid tiles, as the page's view mode says.</summary>
        private void ShowScenesAsList(bool asList)
        {
            foreach (var name in new[] { "DefaultScenesList", "CustomScenesList", "VideoScenesList" })
                this.FindControl<ItemsControl>(name)!.ItemTemplate = new FuncDataTemplate<object>((_, _) => asList ? CreateSceneListTile() : CreateSceneGridTile(), true);
        }

        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            if (ViewModel != null)
            {
                // Reload fixture configuration
                CommandExecutor.ExecuteCommand(ViewModel.ReloadFixturesCommand);

                _sceneViewModeSubscription?.Dispose();
                _sceneViewModeSubscription = ViewModel.WhenAnyValue(vm => vm.IsSceneListViewMode).Subscribe(ShowScenesAsList);
                
                // Set initial visibility
                SetLedMappingVisible(IsVisible);
                
                // Setup color dropdown for PixelBorderColorPreview
                SetupPixelBorderColorDropdown();
                
                // Subscribe to ColorMode changes to update radio buttons
                SubscribeToColorModeChanges();

                // Start tutorial if needed
                StartTutorialIfNeeded();
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
        }

        private void StartTutorialIfNeeded()
        {
            try
            {
                // Get tutorial service
                _tutorialService = App.Services.GetRequiredService<ITutorialService>();
                
                // Subscribe to tutorial completion
                _tutorialService.TutorialCompleted += OnTutorialCompleted;
                
                // Check if tutorial globally disabled or already completed
                if (_tutorialService.IsTutorialDisabled || 
                    _tutorialService.HasCompletedTutorial(TutorialPageId))
                {
                    // The handler stays subscribed even when the tour is skipped, so a completion
                    // raised for this page id from elsewhere still reopens the groups and restarts
                    // playback.
                    return;
                }
                
                // Tutorial should NOT run before EULA is accepted - EULA takes priority
                var appSettings = App.Services.GetRequiredService<IAppSettings>();
                // The tutorial only starts once the accepted licence version equals this exact
                // string; any other or missing value skips it, so this literal has to change
                // whenever a new licence version is required.
                if (appSettings.EulaAcceptedVersion != "2026.1")
                {
                    return;
                }

                // The LED mapping tour's steps (LedMappingTutorialSteps, with its
                // TutorialNavigationContext) are in no part of the tree, so no tour is started here.
            }
            catch
            {
                // Tutorial service not available or failed to start, just skip tutorial
            }
        }

        private void OnTutorialCompleted(object? sender, TutorialCompletedEventArgs e)
        {
            // The service raises completion for every page, so other pages' tours are ignored.
            if (e.PageId != TutorialPageId)
                return;
            
            // Restore groups and playback after tutorial completes
            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    var service = App.Services.GetRequiredService<ITutorialService>();
                    
                    // Reopen canvas settings group
                    if (_tutorialService.GetRegisteredElement("tutorial-canvas-settings") is RalbenorInteractiveGroup canvasGroup)
                    {
                        canvasGroup.ShowContent = true;
                    }
                    
                    // Reopen grid settings group
                    if (_tutorialService.GetRegisteredElement("tutorial-grid-settings") is RalbenorInteractiveGroup gridGroup)
                    {
                        gridGroup.ShowContent = true;
                    }
                    
                    // Restart playback after tutorial completes
                    ViewModel?.StartPlayback();
                }
                catch
                {
                    // Ignore errors during restore
                }
            });
        }

        private void SetLedMappingVisible(bool ledMappingVisible)
        {
            if (ViewModel is ILedMappingPageViewModel vm)
            {
                vm.LedMappingVisible = ledMappingVisible;
            }
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // What a detach (a switch to another tab) released is taken up again, once each, when
            // the page comes back, and the colour mode radios show the view model's mode again.
            _visibilitySubscription ??= this.GetObservable(IsVisibleProperty)
                .Subscribe(isVisible => SetLedMappingVisible(isVisible));
            _leftPanelScrollViewer.GotFocus -= OnSidebarGotFocus;
            _leftPanelScrollViewer.GotFocus += OnSidebarGotFocus;
            _leftPanelScrollViewer.LostFocus -= OnSidebarLostFocus;
            _leftPanelScrollViewer.LostFocus += OnSidebarLostFocus;
            SubscribeToColorModeChanges();
            UpdateRadioButtonStates();
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            // The field is assigned in the constructor and FindControl returns null when the name
            // is missing; in that case the constructor already threw on subscribing.
            if (_leftPanelScrollViewer != null)
            {
                _leftPanelScrollViewer.GotFocus -= OnSidebarGotFocus;
                _leftPanelScrollViewer.LostFocus -= OnSidebarLostFocus;
            }
            
            // Unsubscribe from tutorial events
            if (_tutorialService != null)
            {
                _tutorialService.TutorialCompleted -= OnTutorialCompleted;
                _tutorialService = null;
            }
            
            UnsubscribeFromColorModeChanges();
            // Visibility is no longer tracked after detach; a later attach subscribes again.
            _visibilitySubscription?.Dispose();
            _visibilitySubscription = null;
        }

        private void OnSidebarGotFocus(object? sender, GotFocusEventArgs e)
        {
            if (ViewModel != null)
            {
                ViewModel.IsSidebarFocused = true;
            }
        }

        private void OnSidebarLostFocus(object? sender, RoutedEventArgs e)
        {
            if (ViewModel != null)
            {
                ViewModel.IsSidebarFocused = false;
            }
        }

        private void SetupPixelBorderColorDropdown()
        {
            // Find the PixelBorderColorPreview border
            var pixelBorderColorPreview = this.FindControl<Border>("PixelBorderColorPreview");
            
            if (pixelBorderColorPreview != null)
            {
                // Subscribe to pointer pressed events on the border
                pixelBorderColorPreview.PointerPressed += OnPixelBorderColorPreviewClicked;
            }

            // Setup ColorMode radio buttons
            SetupColorModeRadioButtons();
        }

        private void SetupColorModeRadioButtons()
        {
            var globalModeRadio = this.FindControl<RadioButton>("GlobalModeRadio");
            var groupModeRadio = this.FindControl<RadioButton>("GroupModeRadio");
            
            if (globalModeRadio != null && groupModeRadio != null)
            {
                // Initialize radio button state from ViewModel
                UpdateRadioButtonStates();
                
                // Subscribe to checked events
                globalModeRadio.Checked += OnGlobalModeSelected;
                // UpdateRadioButtonStates ran before these subscriptions, so its removal and
                // re-adding left no duplicate. Each later DataContext change repeats this setup
                // and adds one more handler per radio.
                groupModeRadio.Checked += OnGroupModeSelected;
            }
        }

        private void UpdateRadioButtonStates()
        {
            var globalModeRadio = this.FindControl<RadioButton>("GlobalModeRadio");
            var groupModeRadio = this.FindControl<RadioButton>("GroupModeRadio");
            
            if (globalModeRadio != null && groupModeRadio != null && ViewModel != null)
            {
                // Get ColorMode from view model using reflection (type may not be in compilation scope)
                var colorModeProperty = ViewModel.GetType().GetProperty("ColorMode");
                // When the property is missing or null the radios show Global.
                var isGlobalMode = true; // Default to Global
                
                if (colorModeProperty != null)
                {
                    var colorModeValue = colorModeProperty.GetValue(ViewModel);
                    if (colorModeValue is int colorModeIntValue)
                    {
                        isGlobalMode = colorModeIntValue == 0; // 0 = Global
                    }
                    else if (colorModeValue != null)
                    {
                        // Try to convert (e.g., if enum without going through int)
                        var intValue = (int)colorModeValue;
                        isGlobalMode = intValue == 0;
                    }
                }
                
                // Temporarily unsubscribe to avoid triggering event handlers during binding update
                globalModeRadio.Checked -= OnGlobalModeSelected;
                groupModeRadio.Checked -= OnGroupModeSelected;
                
                globalModeRadio.IsChecked = isGlobalMode;
                groupModeRadio.IsChecked = !isGlobalMode;
                
                // Re-subscribe
                globalModeRadio.Checked += OnGlobalModeSelected;
                groupModeRadio.Checked += OnGroupModeSelected;
            }
        }

        private void OnGlobalModeSelected(object? sender, RoutedEventArgs e)
        {
            if (ViewModel != null)
            {
                // Set ColorMode using reflection (type may not be in compilation scope)
                var colorModeProperty = ViewModel.GetType().GetProperty("ColorMode");
                if (colorModeProperty != null)
                {
                    // The value is a boxed int, so SetValue only works if ColorMode is declared as
                    // int; an enum-typed property rejects it with an ArgumentException.
                    colorModeProperty.SetValue(ViewModel, 0); // 0 = Global
                }
            }
        }

        private void OnGroupModeSelected(object? sender, RoutedEventArgs e)
        {
            if (ViewModel != null)
            {
                // Set ColorMode using reflection (type may not be in compilation scope)
                var colorModeProperty = ViewModel.GetType().GetProperty("ColorMode");
                if (colorModeProperty != null)
                {
                    colorModeProperty.SetValue(ViewModel, 1); // 1 = Groups
                }
            }
        }

        private void OnExternalDisplayCardPressed(object? sender, PointerPressedEventArgs e)
        {
            if (sender is not Border border)
                return;
            if (border.DataContext is not ExternalDisplayItemViewModel item)
                return;
            // Don't toggle when clicking on combobox, buttons, or text input
            if (e.Source is Visual src)
            {
                var current = src;
                // Walk up from the clicked element to the card; any input control on the way means
                // the click belongs to that control, not to the card toggle.
                while (current != null && current != border)
                {
                    if (current is ComboBox || current is Button || current is TextBox)
                        return;
                    current = current.GetVisualParent();
                }
            }
            if (((System.Windows.Input.ICommand)item.ToggleCommand).CanExecute(null))
                ((System.Windows.Input.ICommand)item.ToggleCommand).Execute(null);
        }

        private void OnPixelBorderColorPreviewClicked(object? sender, PointerPressedEventArgs e)
        {
            if (sender is Border border && ViewModel != null)
            {
                // Close any existing popup
                CloseColorDropdownPopup();
                
                // Create the popup
                _colorDropdownPopup = new Popup
                {
                    PlacementTarget = border,
                    PlacementMode = PlacementMode.Bottom,
                    IsOpen = false,
                    IsLightDismissEnabled = true
                };
                
                _colorDropdown = new ColorPickerPopup();
                // Default color for reset (ARGB format)
                _colorDropdown.DefaultColor = 0xFF30A7EC;
                
                _colorDropdownPopup.Child = _colorDropdown;
                
                // Set popup parent so it stays within the application window
                ((ISetLogicalParent)_colorDropdownPopup).SetParent(this);
                
                // Subscribe to close event
                _colorDropdownPopup.Closed += OnColorDropdownPopupClosed;
                
                // Subscribe to color selection
                _colorDropdown.ColorSelectedAction = (selectedColor) =>
                {
                    // Update the ViewModel's PixelBorderColor
                    if (ViewModel != null)
                    {
                        var property = ViewModel.GetType().GetProperty("PixelBorderColor");
                        if (property != null)
                        {
                            // The picker's value must match the declared type of PixelBorderColor,
                            // or SetValue throws.
                            property.SetValue(ViewModel, selectedColor);
                        }
                    }
                    
                    // Close the popup after selection
                    CloseColorDropdownPopup();
                };
                
                // Open the popup
                _colorDropdownPopup.IsOpen = true;
            }
        }

        private void OnColorDropdownPopupClosed(object? sender, EventArgs e)
        {
            CloseColorDropdownPopup();
        }

        private void CloseColorDropdownPopup()
        {
            if (_colorDropdownPopup != null)
            {
                // Removed before IsOpen is set to false, because closing would raise Closed and
                // call back into this method.
                _colorDropdownPopup.Closed -= OnColorDropdownPopupClosed;
                _colorDropdownPopup.IsOpen = false;
                ((ISetLogicalParent)_colorDropdownPopup).SetParent(null);
                _colorDropdownPopup = null;
            }
            
            _colorDropdown = null;
        }

        private void SubscribeToColorModeChanges()
        {
            // Removing first keeps at most one handler, tied to the current view model, so a
            // replaced DataContext stops updating the radios.
            UnsubscribeFromColorModeChanges();
            
            if (ViewModel != null)
            {
                if (ViewModel is INotifyPropertyChanged npc)
                {
                    _colorModeChangedHandler = (sender, args) =>
                    {
                        // IsGlobalColorMode is watched too, so a change raised under either name
                        // refreshes the radios.
                        if (args.PropertyName == "ColorMode" || args.PropertyName == "IsGlobalColorMode")
                        {
                            // Update radio buttons when ColorMode changes
                            if (Dispatcher.UIThread.CheckAccess())
                            {
                                UpdateRadioButtonStates();
                            }
                            else
                            {
                                Dispatcher.UIThread.Post(() => UpdateRadioButtonStates());
                            }
                        }
                    };
                    
                    npc.PropertyChanged += _colorModeChangedHandler;
                    _subscribedViewModel = npc;
                }
            }
        }

        private void UnsubscribeFromColorModeChanges()
        {
            if (_subscribedViewModel != null && _colorModeChangedHandler != null)
            {
                _subscribedViewModel.PropertyChanged -= _colorModeChangedHandler;
                _colorModeChangedHandler = null;
                _subscribedViewModel = null;
            }
        }

        private void OnOscillatorButtonClick(object? sender, RoutedEventArgs e)
        {
            if (sender is Button button && 
                button.Tag is SceneKnobViewModel knobVm)
            {
                // Turn the oscillator on with defaults if it is off
                if (!knobVm.HasOscillator)
                {
                    knobVm.OscillatorFunc = 1; // Default function
                    // An existing positive amount is kept; only zero or a negative value is
                    // replaced. 128 is 50% on a 0 to 255 scale (128 / 256 ≈ 0.5).
                    if (knobVm.OscillatorAmount <= 0)
                    {
                        knobVm.OscillatorAmount = 128; // Default amount (50%)
                    }
                    TrackLedMappingUiEvent(AnalyticsEvents.OscillatorEnabled, "scene_parameters",
                        new System.Collections.Generic.Dictionary<string, object> { ["parameter_name"] = knobVm.Name?.InitialValue ?? "<unknown>" });
                }
            }
        }

        private void OnAudioButtonClick(object? sender, RoutedEventArgs e)
        {
            if (sender is Button button && 
                button.Tag is SceneKnobViewModel knobVm)
            {
                // Turn audio on with defaults if it is off
                if (!knobVm.HasAudio)
                {
                    knobVm.AudioEnabled = true;
                    // Existing positive values are kept, so turning audio back on restores the
                    // previous level, attack and release.
                    if (knobVm.AudioLevel <= 0)
                    {
                        knobVm.AudioLevel = 100; // Default audio level (100%)
                    }
                    if (knobVm.AudioAttack <= 0)
                    {
                        knobVm.AudioAttack = 50; // Default attack time
                    }
                    if (knobVm.AudioRelease <= 0)
                    {
                        knobVm.AudioRelease = 200; // Default release time
                    }
                    TrackLedMappingUiEvent(AnalyticsEvents.AudioReactiveEnabled, "scene_parameters",
                        new System.Collections.Generic.Dictionary<string, object> { ["parameter_name"] = knobVm.Name?.InitialValue ?? "<unknown>" });
                }
            }
        }

        // Helper: track UI events with page context.
        private static void TrackLedMappingUiEvent(AnalyticsEventDef evt, string group,
            System.Collections.Generic.Dictionary<string, object>? extraProps = null)
        {
            try
            {
                var props = new System.Collections.Generic.Dictionary<string, object>
                {
                    ["page"]  = "ledmapping",
                    ["group"] = group,
                };
                if (extraProps != null)
                {
                    // Extra properties overwrite the page and group keys if they share a name.
                    foreach (var kv in extraProps) props[kv.Key] = kv.Value;
                }
                App.Services.GetRequiredService<IAnalyticsService>().Track(evt, props);
            }
            catch { /* analytics must never break the UI */ }
        }
    }
}
