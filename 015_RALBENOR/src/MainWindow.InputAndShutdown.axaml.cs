/*
 * Handles the main window's keyboard input, automation wiring, attribute-tab analytics and its
 * close and shutdown sequence. Key presses first reach OnPreviewKeyDown, which counts E and L
 * presses and routes Escape out of text fields. OnKeyDown then records modifier state through
 * UpdateModifierState, leaves ordinary typing to focused text inputs, and passes the rest to
 * HandleGlobalShortcut, which tries Escape handling, two fixed shortcuts and then the shortcut
 * service. Closing may be cancelled in OnWindowClosing so prompts can run on the UI thread.
 * OnClosed calls ForceClose, which saves preferences, flushes services and hands ShutdownServices
 * to the app shutdown service.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reactive.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.ViewModels.Show;
using RALBENOR.Avalonia.Utils;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Data;
using RALBENOR.Data.Services;
using RALBENOR.Merge;
using RALBENOR.Output;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;
using RalvoVo.Contracts.Analytics;
using Microsoft.Extensions.DependencyInjection;
using Sentry;
using Splat;

namespace RALBENOR
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Tracks attribute picks and tab switches on an attribute tab control.
        /// </summary>
        private void SetupAnalyticsTracking(RalbenorAttributeTabControl tabControl,
            RalvoVo.Contracts.Analytics.AnalyticsEventDef attributePickedEvent, string tabKind)
        {
            // A null tab control means nothing is tracked. Skip(1) drops the value the property
            // observable emits on subscription, so only later title changes are tracked, and empty
            // titles are filtered out.
            if (tabControl == null) return;
            tabControl.GetObservable(RalbenorAttributeTabControl.SelectedTitleProperty)
                .Skip(1)
                .Where(t => !string.IsNullOrEmpty(t))
                .Subscribe(title =>
                {
                    // Tracking failures are swallowed here so they do not surface in the
                    // subscription; if no analytics service is registered, the null-conditional
                    // call skips tracking.
                    try
                    {
                        Locator.Current.GetService<IAnalyticsService>()
                            ?.Track(attributePickedEvent, new Dictionary<string, object?>
                            {
                                ["attribute"] = title,
                            });
                        // Each title change is reported twice: once as the caller's
                        // attribute-picked event and once as a generic tab switch tagged with
                        // tabKind.
                        Locator.Current.GetService<IAnalyticsService>()
                            ?.Track(RalvoVo.Contracts.Analytics.AnalyticsEvents.TabSwitched, new Dictionary<string, object?>
                            {
                                ["tab"] = tabKind,
                                ["attribute"] = title,
                            });
                    }
                    catch { }
                });
        }

        private void SetupAutomationWiring()
        {
            // GetRequiredService throws if the wiring service is not registered, so setup stops
            // before any knob is registered.
            AutomationWiringService wiring = App.Services.GetRequiredService<AutomationWiringService>();
            // Main knobs registered via the generic _midiControls dictionary
            foreach (KeyValuePair<string, RalbenorKnob> entry in _midiControls)
            {
                string knobName = entry.Key;
                RalbenorKnob knob = entry.Value;
                // Null entries are skipped. knob is a per-iteration local, so each callback writes
                // to its own control.
                if (knob is null) continue;
                wiring.RegisterKnob(knobName, value => knob.Value = value);
            }
            // Pager selectors — MIDI 1-indexed value → internal 0-indexed
            wiring.RegisterKnob("ProgramSelect", OnProgramSelectKnob);
            // Both pager selectors receive the raw MIDI byte; their handlers ignore 0 and map n to
            // index n-1.
            wiring.RegisterKnob("BankSelect", OnBankSelectKnob);
            // Navigation buttons
            foreach (var def in NavigationAutomationTargets.All)
            {
                // The command selector is copied to a local so each button's closure invokes its
                // own definition's command.
                var cmd = def.Command;
                wiring.RegisterButton(def.Name, () =>
                {
                    // A button press does nothing if the DataContext is not a MainWindowViewModel
                    // or it has no ProgramViewModel.
                    if ((DataContext as MainWindowViewModel)?.ProgramViewModel is { } programs)
                        cmd(programs).Execute().Subscribe();
                });
            }
            // Both callbacks are assigned before the remote-control initializer runs and before
            // the wiring is started.
            wiring.SelectProgramByIndex = OnSelectProgramByIndex;
            wiring.OnAttributeRangeMappingDiscovered = OnAttributeRangeMappingDiscovered;
            App.Services.GetRequiredService<RemoteControlStartupInitializer>().Initialize();
            wiring.Start();
        }

        #region Keyboard Shortcut Handlers

        /// <summary>
        /// Updates the tracked modifier state. A modifier key updates its own flag;
        /// any other key marks the modifiers that are currently held.
        /// </summary>
        private void UpdateModifierState(KeyModifiers modifiers, Key? key = null, bool isPressed = true)
        {
            // When a key is supplied and it is a modifier, only that modifier's flag is set from
            // isPressed and the method returns, so the modifiers argument is ignored for that
            // event.
            if (key.HasValue)
            {
                if (PlatformShortcuts.IsCommandKey(key.Value))
                {
                    _keyboardAssistant!.SetCommandKeyPressed(isPressed);
                    return;
                }
                switch (key.Value)
                {
                    case Key.LeftShift:
                    case Key.RightShift:
                        _keyboardAssistant!.SetShiftKeyPressed(isPressed);
                        return;
                    case Key.LeftAlt:
                    case Key.RightAlt:
                        _keyboardAssistant!.SetAltKeyPressed(isPressed);
                        return;
                }
            }
            // Here flags are only ever set to true. A flag is cleared only when its own modifier
            // key is released, through OnKeyUp passing isPressed false.
            if (PlatformShortcuts.HasPrimary(modifiers))
            {
                _keyboardAssistant!.SetCommandKeyPressed(true);
            }
            if (modifiers.HasFlag(KeyModifiers.Shift))
            {
                _keyboardAssistant!.SetShiftKeyPressed(true);
            }
            if (modifiers.HasFlag(KeyModifiers.Alt))
            {
                _keyboardAssistant!.SetAltKeyPressed(true);
            }
        }

        private void OnKeyUp(object sender, KeyEventArgs e)
        {
            UpdateModifierState(e.KeyModifiers, e.Key, false);
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Already handled events are skipped entirely, including the modifier tracking.
            if (e.Handled)
            {
                return;
            }
            UpdateModifierState(e.KeyModifiers, e.Key, true);
            // With a text input focused, Escape, text-editing shortcuts and unmodified or
            // Shift-only keys are left to the text box. For example, Shift+A returns here, while a
            // key with the primary modifier that is not an editing shortcut falls through to the
            // global shortcuts.
            if (KeyboardUtility.IsTextInputFocused(FocusManager))
            {
                if (e.Key == Key.Escape)
                {
                    // Escape in a text field is already sent to HandleGlobalShortcut by
                    // OnPreviewKeyDown, so it is not handled a second time here.
                    return;
                }
                if (KeyboardUtility.IsTextEditingShortcut(e))
                {
                    return;
                }
                if (e.KeyModifiers == KeyModifiers.None || e.KeyModifiers == KeyModifiers.Shift)
                {
                    return;
                }
            }
            // Unmodified Backspace is offered to TryHandleBackspace first; only when that returns
            // false does it reach the global shortcuts.
            if (e.Key == Key.Back && e.KeyModifiers == KeyModifiers.None && TryHandleBackspace(e))
            {
                return;
            }
            HandleGlobalShortcut(e);
        }

        private void HandleGlobalShortcut(KeyEventArgs e)
        {
            // The selected tab index is cast to TabsType and passed to the shortcut service, so a
            // shortcut can act differently per tab.
            TabsType selectedTab = (TabsType)viewModel.TabSelectedIndex;
            // Escape is consumed by the first active mode in this order: obveza, the gmq
            // overlay, aiming, returning to the step set, then the group members editor.
            // Reordering changes which one closes first.
            // The 3-D visualiser is out of the build.
            // Only unmodified Escape returns to the step set; ReturnToStepSet reports whether it
            // did anything.
            if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None && viewModel.ReturnToStepSet())
            {
                e.Handled = true;
                return;
            }
            // An Escape that did not return to the step set closes the group members editor if
            // that editor is open.
            if (e.Key == Key.Escape)
            {
                GroupMembersEditorViewModel? editor = viewModel.GroupsPanel?.Editor;
                if (editor != null && editor.IsOpen)
                {
                    e.Handled = true;
                    editor.Close();
                    return;
                }
            }
            // If the focused control claims the key, the method returns without marking the event
            // handled.
            if (KeyScope.FocusedControlOwns(FocusManager, e))
            {
                return;
            }
            // HasFlag only requires Shift, so Primary+Shift+V still matches when Alt is also held.
            // The same applies to the F shortcut below.
            if (e.Key == Key.V && PlatformShortcuts.HasPrimary(e.KeyModifiers) && e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            {
                e.Handled = true;
                viewModel.ToggleVisualiser();
                return;
            }
            if (e.Key == Key.F && PlatformShortcuts.HasPrimary(e.KeyModifiers) && e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            {
                e.Handled = true;
                // The find task is discarded, so the key handler returns without waiting for it.
                _ = HandleFindShortcutAsync();
                return;
            }
            // The shortcut service receives the tracked modifier flags, not the event's own
            // modifiers.
            IKeyboardProvider keys = _keyboardAssistant!;
            var keyboardState = new TrackedKeyboardState
            {
                CommandPressed = keys.CommandKeyPressed,
                ShiftPressed = keys.ShiftKeyPressed,
                AltPressed = keys.AltKeyPressed
            };
            // If no shortcut service is set, the key stays unhandled.
            if (_shortcutService?.TryExecuteShortcut(e, selectedTab, keyboardState) ?? false)
            {
                e.Handled = true;
            }
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Handled)
            {
                return;
            }
            // This is the only path for Escape while a text input has focus, because OnKeyDown
            // returns early for that case.
            if (e.Key == Key.Escape && KeyboardUtility.IsTextInputFocused(FocusManager))
            {
                HandleGlobalShortcut(e);
                return;
            }
            if (!KeyboardUtility.IsTextInputFocused(FocusManager))
            {
                if (e.Key == Key.E)
                {
                    // Consecutive E and L presses outside text input are counted in the two press counters;
                    // any other key resets both counts.
                    _consecutiveEPresses++;
                    return;
                }
                if (e.Key == Key.L)
                {
                    _consecutiveLPresses++;
                    return;
                }
                // The counters are reset only when a text input is not focused. Keys typed into a
                // text field leave both counts unchanged.
                _consecutiveEPresses = 0;
                _consecutiveLPresses = 0;
            }
        }

        #endregion

        /// <summary>
        /// Adds delta to each selected fader's current user value. For example, a fader at 40 with
        /// delta -5 is set to 35. No clamping is done here.
        /// </summary>
        private void NudgeSelectedFaders(int delta)
        {
            IReadOnlyList<IFaderViewModel> faders = viewModel.FixturesViewModel.SelectedFaders;
            for (int i = 0; i < faders.Count; i++)
            {
                IFaderViewModel fader = faders[i];
                double value = fader.UserValue + delta;
                fader.SetFaderValueByUserAction(value);
            }
        }

        internal void CloseWithoutPrompt()
        {
            // Setting _quitConfirmed before Close makes OnWindowClosing return at once, skipping the dirty
            // and firmware prompts.
            _quitConfirmed = true;
            Close();
        }

        private void OnWindowClosing(object sender, CancelEventArgs e)
        {
            // The dirty state is read before the _quitConfirmed check, but it is only used after
            // the later checks.
            bool isDirty = viewModel.IsAnyDirty;
            if (_quitConfirmed)
            {
                return;
            }
            ITimingProvider timing = App.Services.GetRequiredService<ITimingProvider>();
            // A programmatic close caused by application shutdown skips both the firmware check
            // and the unsaved-changes prompt.
            if (e is WindowClosingEventArgs closingArgs
                && closingArgs.CloseReason == WindowCloseReason.ApplicationShutdown
                && closingArgs.IsProgrammatic)
            {
                return;
            }
            // While a DinPixie firmware update runs, closing is cancelled and confirmation is
            // asked on the UI thread; _skipFirmwareUpdateCheck bypasses this check.
            if (!_skipFirmwareUpdateCheck && viewModel.IsDinPixieFirmwareUpdateRunning)
            {
                e.Cancel = true;
                timing.ExecuteInUIThreadAsync(() => _ = ConfirmCloseDuringFirmwareUpdateAsync(timing), CancellationToken.None);
                return;
            }
            // A dirty close is cancelled and the prompt is queued on the UI thread. A clean close
            // proceeds.
            e.Cancel = isDirty;
            if (isDirty)
            {
                timing.ExecuteInUIThreadAsync(PromptUnsavedChangesBeforeClose, CancellationToken.None);
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // ForceClose runs after the base close handling, so state is saved on every close that
            // gets past OnWindowClosing.
            ForceClose();
        }

        private void ForceClose()
        {
            // _isClosing guards against re-entry so state is saved and services shut down only once.
            if (_isClosing)
            {
                ClaudeDebugLog.Write("[ForceClose] re-entered — bailing out (already closing)");
                return;
            }
            _isClosing = true;
            ClaudeDebugLog.Write("[ForceClose] entered, about to call SaveState");
            SaveState();
            ClaudeDebugLog.Write("[ForceClose] SaveState returned");
            // SaveState and this call are not wrapped in try blocks, so an exception in either
            // stops the rest of ForceClose. The three calls below are each isolated.
            viewModel.ShowManager.OnAppClosing();
            try
            {
                ((IDisposable)App.Services.GetRequiredService<IAppSettings>())?.Dispose();
            }
            catch (Exception)
            {
            }
            try
            {
                App.Services.GetRequiredService<IDockLayoutService>().Flush();
            }
            catch (Exception)
            {
            }
            try
            {
                App.Services.GetRequiredService<IGlobalAutomationService>().Flush();
            }
            catch (Exception)
            {
            }
            // ShutdownServices is passed as a callback; when it runs is decided by the
            // IAppShutdown implementation.
            App.Services.GetRequiredService<IAppShutdown>().Shutdown(ShutdownServices);
        }

        private void SaveState()
        {
            // Window size and position are always written, but LastShow is only overwritten when a
            // show is loaded.
            Preferences prefs = _settings.Preferences;
            string? selectedShow = viewModel.ShowManager.LoadedShow?.Name;
            string previousLastShow = prefs.LastShow;
            ClaudeDebugLog.Write($"[SaveState] enter selectedShow='{selectedShow ?? "<null>"}' prevLastShow='{previousLastShow}' thread={Thread.CurrentThread.ManagedThreadId}");
            prefs.WindowWidth = Width;
            prefs.WindowHeight = Height;
            prefs.WindowPositionX = Position.X;
            prefs.WindowPositionY = Position.Y;
            if (selectedShow != null)
            {
                prefs.LastShow = selectedShow;
                ClaudeDebugLog.Write("[SaveState] LastShow set to '" + selectedShow + "'");
            }
            else
            {
                ClaudeDebugLog.Write("[SaveState] SelectedShow was null — keeping prefs.LastShow as '" + previousLastShow + "' (NOT overwriting with empty)");
            }
            // Persists every preference change made above in one save.
            _settings.Save();
            ClaudeDebugLog.Write("[SaveState] _appSettings.Save() returned, prefs.LastShow now='" + prefs.LastShow + "'");
        }

        private void OnWindowOpened(object sender, EventArgs e)
        {
            // Only the concrete UiTickService is attached. Another IUiTickService implementation,
            // or none, is ignored.
            if (App.Services.GetService<IUiTickService>() is UiTickService tickService)
            {
                tickService.Attach(this);
            }
        }

        private void OnWindowActivated(object sender, EventArgs e)
        {
            // Activation updates owned windows only when there are any; deactivation always calls
            // the update.
            if (OwnedWindows.Count > 0)
            {
                UpdateOwnedWindowState(true);
            }
        }

        private void OnWindowDeactivated(object sender, EventArgs e)
        {
            UpdateOwnedWindowState(false);
        }

        private void OnProgramSelectKnob(byte value)
        {
            // MIDI value 0 is ignored and value n triggers program n-1. For example, 3 triggers
            // index 2. No upper bound is checked here.
            if (value == 0)
            {
                return;
            }
            (DataContext as MainWindowViewModel)?.OnProgramTriggered(value - 1, null);
        }

        private void OnBankSelectKnob(byte value)
        {
            if (value == 0)
            {
                return;
            }
            IBanksProgramsViewModel? programs = (DataContext as MainWindowViewModel)?.ProgramViewModel;
            if (programs == null)
            {
                return;
            }
            int index = value - 1;
            // With 4 banks, value 5 gives index 4, which is out of range and ignored.
            if (index < 0 || index >= programs.Banks.Count)
            {
                return;
            }
            programs.SelectedBank = programs.Banks[index];
        }

        private void OnSelectProgramByIndex(int index)
        {
            (DataContext as MainWindowViewModel)?.OnProgramTriggered(index, null);
        }

        private void OnAttributeRangeMappingDiscovered(AutomationWiringService wiring, Guid id)
        {
            (DataContext as MainWindowViewModel)?.RefreshAttributeValueAndFader(wiring, id);
        }

        private void ShutdownServices()
        {
            // Services stop in this order: output, merge, LED rendering, view model disposal,
            // analytics, crash reporting, then pending update. Each step has its own try, so one
            // failure does not skip the rest.
            try
            {
                App.Services.GetRequiredService<IOutputService>().Shutdown();
            }
            catch (Exception)
            {
            }
            try
            {
                App.Services.GetRequiredService<IMergeService>().Stop();
            }
            catch (Exception)
            {
            }
            try
            {
                viewModel.LedMappingPageViewModel.StopRendering();
            }
            catch (Exception)
            {
            }
            try
            {
                viewModel.Dispose();
            }
            catch (Exception)
            {
            }
            try
            {
                IAnalyticsService analytics = App.Services.GetRequiredService<IAnalyticsService>();
                // The session length is clamped at zero and truncated by the cast. For example,
                // 90.7 seconds is sent as 90.
                int sessionSeconds = (int)Math.Max(0d, (DateTimeOffset.UtcNow - App.StartTime).TotalSeconds);
                analytics.Track(AnalyticsEvents.AppExited, new Dictionary<string, object?>
                {
                    ["session_duration_seconds"] = sessionSeconds,
                }, null);
                // Blocks until analytics shutdown finishes, so the exit event is sent before crash
                // reporting closes.
                analytics.ShutdownAsync().GetAwaiter().GetResult();
            }
            catch (Exception)
            {
            }
            try
            {
                SentrySdk.Close();
            }
            catch (Exception)
            {
            }
            try
            {
                // A ready update is applied last, after every other service has been stopped.
                App.Services.GetRequiredService<IUpdateService>().ApplyIfReady();
            }
            catch (Exception)
            {
            }
        }
    }
}
