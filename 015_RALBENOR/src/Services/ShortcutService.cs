/*
 * Maps keyboard gestures and modifier-held pointer clicks to commands on the main window view
 * model, optionally scoped to one page. The constructor builds both tables once. Each entry holds
 * a lambda that reads the view model only when input arrives, so sub-view-models that are null or
 * replaced later are looked up fresh on every press. TryExecuteShortcut and
 * TryExecutePointerShortcut try the entries for the current page first, then the unscoped ones,
 * and run the first matching entry whose command is available. Because the search continues past
 * unavailable commands, several entries can share one gesture and act as a fallback chain in list
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Avalonia.Input;
using RALBENOR.ViewModels;
using RALBENOR.Data;
using RALBENOR.Utils;

namespace RALBENOR.Services;

public class ShortcutService
{
    /// <summary>
    /// Public so other code can refer to the same key and modifier pairs that the table below
    /// binds.
    /// </summary>
    public static class Gestures
    {
        public static readonly Gesture EnterEdit = new Gesture(Key.E, KeyModifiers.Control);
        public static readonly Gesture EnterLive = new Gesture(Key.L, KeyModifiers.Control);
        public static readonly Gesture ToggleBlind = new Gesture(Key.B, KeyModifiers.Control);
        public static readonly Gesture AddCanvas = new Gesture(Key.T, KeyModifiers.Control);
    }
    /// <summary>
    /// Shared description texts, so the Delete and Backspace entries for clearing armed MIDI carry
    /// identical wording.
    /// </summary>
    public static class Descriptions
    {
        public const string ClearArmedMidi = "Clear MIDI mapping from armed program or group";
        public const string RemoveAutomation = "Remove automation";
        public const string DeletePieces = "Delete the selected truss pieces, decks and floors";
    }

    // The 3-D visualiser is out of the build.
    private readonly IMainWindowViewModel vm;
    /// <summary>
    /// Keystroke table in priority order: within one scope, earlier entries are tried first, so
    /// reordering entries changes which command a shared gesture runs.
    /// </summary>
    private readonly List<ShortcutDefinition> allShortCuts;
    /// <summary>
    /// Pointer table, searched the same way as the keystroke table but matched on modifiers alone.
    /// </summary>
    private readonly List<PointerShortcutDefinition> allPointerShortcuts;

    /// <summary>
    /// Both tables are built here and never rebuilt, so adding or removing a shortcut means editing
    /// the two builder methods.
    /// </summary>
    public ShortcutService(IMainWindowViewModel viewModel)
    {
        // The 3-D visualiser is out of the build.
        vm = viewModel;
        allShortCuts = GetAllShortcuts();
        allPointerShortcuts = GetAllPointerShortcuts();
    }

    /// <summary>
    /// Exposes the same list instances typed as read-only, with no copy made, so readers see the
    /// fixed construction-time contents.
    /// </summary>
    public IReadOnlyList<ShortcutDefinition> AllShortcuts => allShortCuts;
    public IReadOnlyList<PointerShortcutDefinition> AllPointerShortcuts => allPointerShortcuts;

    /// <summary>
    /// Entries without a page argument are global. Ctrl+A on the LED mapping page selects LED
    /// points instead of fixtures, because page entries are tried first. On the Faders page, Delete
    /// first tries clearing an armed MIDI mapping, whose lambda yields null when nothing is armed,
    /// and then falls back to removing automation. On the Fixtures page, Delete and Backspace
    /// delete fixtures only while the devices view is hidden. A null fixtures view model makes the
    /// negated value null, which ?? turns into false. In either case the key falls through to
    /// deleting the selected device binding.
    /// </summary>
    private List<ShortcutDefinition> GetAllShortcuts() => new()
    {
        new ShortcutDefinition(Key.Z, KeyModifiers.Control, "Undo", () => vm.UndoCommand),
        new ShortcutDefinition(Key.Y, KeyModifiers.Control, "Redo", () => vm.RedoCommand),
        new ShortcutDefinition(Key.Z, KeyModifiers.Control | KeyModifiers.Shift, "Redo", () => vm.RedoCommand),
        new ShortcutDefinition(Key.S, KeyModifiers.Control, "Save show", () => vm.SaveCommand),
        new ShortcutDefinition(Key.A, KeyModifiers.Control, "Select all fixtures", () => vm.SelectAllFixturesCommand),
        // Global Esc gesture
        new ShortcutDefinition(
            Key.Escape,
            KeyModifiers.None,
            "Close external displays, or clear selection",
            () => vm.EscapeCommand
        ),

        new ShortcutDefinition(
            Key.OemComma,
            KeyModifiers.Control,
            "Open preferences",
            () => vm.OpenPreferences),

        // Mode-switch gestures
        new ShortcutDefinition(Gestures.EnterEdit, "Enter Edit mode", () => vm.EnterEditCommand),
        new ShortcutDefinition(Gestures.EnterLive, "Enter Live mode", () => vm.EnterLiveCommand),
        new ShortcutDefinition(Gestures.ToggleBlind, "Toggle Blind (Edit mode only)", () => vm.ToggleBlindCommand),

        // The 3-D visualiser is out of the build.

        // Faders page
        new ShortcutDefinition(Key.Up, KeyModifiers.None, "Move selected faders up", () => vm.MoveFadersUpCommand, TabsType.Faders),
        new ShortcutDefinition(Key.Down, KeyModifiers.None, "Move selected faders down", () => vm.MoveFadersDownCommand, TabsType.Faders),

        // The 3-D visualiser is out of the build.

        // MIDI mapping
        new ShortcutDefinition(Key.Delete, KeyModifiers.None, Descriptions.ClearArmedMidi, () => vm.HasArmedMidiTargetToClear ? vm.ClearArmedMidiMappingCommand : null, TabsType.Faders),
        new ShortcutDefinition(Key.Back, KeyModifiers.None, Descriptions.ClearArmedMidi, () => vm.HasArmedMidiTargetToClear ? vm.ClearArmedMidiMappingCommand : null, TabsType.Faders),
        new ShortcutDefinition(Key.Delete, KeyModifiers.None, Descriptions.RemoveAutomation, () => vm.RemoveAutomationFromAllSelectedItemsCommand, TabsType.Faders),

        // Fixtures
        new ShortcutDefinition(
            Key.D,
            KeyModifiers.Control,
            "Duplicate selected fixtures",
            () => vm.FixturesViewModel?.DuplicateSelectedFixturesCommand,
            TabsType.Fixtures
        ),
        new ShortcutDefinition(
            Key.Delete,
            KeyModifiers.None,
            "Delete selected fixtures",
            () => (!vm.FixturesViewModel?.DevicesViewVisible ?? false)? vm.FixturesViewModel?.DeleteFixtureCommand : null,
            TabsType.Fixtures
        ),
        new ShortcutDefinition(
            Key.Back,
            KeyModifiers.None,
            "Delete selected fixtures",
            () => (!vm.FixturesViewModel?.DevicesViewVisible ?? false)? vm.FixturesViewModel?.DeleteFixtureCommand : null,
            TabsType.Fixtures
        ),

        // LED Mapping
        new ShortcutDefinition(
            Key.L,
            KeyModifiers.None,
            "Lock/Unlock selected points",
            () => vm.LedMappingPageViewModel?.IsSelectedPointsLockedOnOffCommand,
            TabsType.LedMapping
        ),
        new ShortcutDefinition(
            Key.P,
            KeyModifiers.None,
            "Toggle snap to grid",
            () => vm.LedMappingPageViewModel?.SnapPointsOnOffCommand,
            TabsType.LedMapping
        ),
        new ShortcutDefinition(
            Key.M,
            KeyModifiers.None,
            "Map/Unmap selected points",
            () => vm.LedMappingPageViewModel?.MapUnmapSelectedPointsCommand,
            TabsType.LedMapping
        ),
        new ShortcutDefinition(
            Key.Delete,
            KeyModifiers.None,
            "Delete selected groups",
            () => vm.LedMappingPageViewModel?.DeleteSelectedCommand,
            TabsType.LedMapping
        ),
        new ShortcutDefinition(
            Key.A,
            KeyModifiers.Control,
            "Select all LED points",
            () => vm.LedMappingPageViewModel?.SelectAllLedPointsCommand,
            TabsType.LedMapping
        ),
        new ShortcutDefinition(
            Gestures.AddCanvas,
            "Add new canvas",
            () => vm.LedMappingPageViewModel?.AddCanvasCommand,
            TabsType.LedMapping
        ),
        new ShortcutDefinition(
            Key.Tab,
            KeyModifiers.Control,
            "Next canvas",
            () => vm.LedMappingPageViewModel?.NextCanvasCommand,
            TabsType.LedMapping
        ),
        new ShortcutDefinition(
            Key.Tab,
            KeyModifiers.Control | KeyModifiers.Shift,
            "Previous canvas",
            () => vm.LedMappingPageViewModel?.PreviousCanvasCommand,
            TabsType.LedMapping
        ),
        new ShortcutDefinition(
            Key.W,
            KeyModifiers.Control | KeyModifiers.Shift,
            "Close current canvas",
            () => vm.LedMappingPageViewModel?.CloseCurrentCanvasCommand,
            TabsType.LedMapping
        ),

        // Device bindings
        new ShortcutDefinition(Key.Delete, KeyModifiers.None, "Delete selected binding", () => vm.DevicesPageViewModel?.DeleteSelectedBindingCommand, TabsType.Fixtures),
        new ShortcutDefinition(Key.Back, KeyModifiers.None, "Delete selected binding", () => vm.DevicesPageViewModel?.DeleteSelectedBindingCommand, TabsType.Fixtures),
    };

    /// <summary>
    /// Returns true only after a command has run. A match whose command is unavailable is logged
    /// and skipped, and the search continues with later entries, then with global ones. Commands
    /// receive null as their parameter, and trackedState is handed unchanged to every Matches call.
    /// </summary>
    public bool TryExecuteShortcut(KeyEventArgs e, TabsType currentPage, TrackedKeyboardState? trackedState = null)
    {
        // Page-specific shortcuts take precedence over global ones: anything
        // bound to this exact page runs first; anything bound to a different
        // page is skipped.
        foreach (var shortcut in allShortCuts.Where(s => s.Page == currentPage))
        {
            if (shortcut.Matches(e, trackedState))
            {
                ClaudeDebugLog.Write($"[Shortcut] Matched: {shortcut.KeyDisplayString} '{shortcut.Description}' on page {currentPage}");
                // A null result, logged as CanExecute=false, makes the loop keep looking instead
                // of stopping.
                var command = shortcut.GetCommandIfCanExecute();
                if (command != null)
                {
                    ClaudeDebugLog.Write($"[Shortcut] Executing: {shortcut.Description}");
                    command.Execute(null);
                    // Stopping at the first command that runs means at most one command executes
                    // per key event.
                    return true;
                }
                ClaudeDebugLog.Write($"[Shortcut] CanExecute=false for: {shortcut.Description}");
            }
        }

        // Global shortcuts (no page binding).
        foreach (var shortcut in allShortCuts.Where(s => !s.Page.HasValue))
        {
            // Entries bound to some other page are never considered, since they fail both the
            // current-page filter and this global one.
            if (shortcut.Matches(e, trackedState))
            {
                ClaudeDebugLog.Write($"[Shortcut] Matched global: {shortcut.KeyDisplayString} '{shortcut.Description}'");
                var command = shortcut.GetCommandIfCanExecute();
                if (command != null)
                {
                    ClaudeDebugLog.Write($"[Shortcut] Executing global: {shortcut.Description}");
                    command.Execute(null);
                    return true;
                }
                ClaudeDebugLog.Write($"[Shortcut] CanExecute=false for global: {shortcut.Description}");
            }
        }

        // Reached when nothing matched or every match was unavailable. Returning false leaves the
        // event to the caller.
        ClaudeDebugLog.Write($"[Shortcut] No match for key={e.Key} modifiers={e.KeyModifiers} page={currentPage}");
        return false;
    }

    /// <summary>
    /// Gives the global entries plus this page's entries, in table order, re-evaluated each time
    /// the result is enumerated. A global gesture that a page entry overrides still appears
    /// alongside the entry that wins.
    /// </summary>
    public IEnumerable<ShortcutDefinition> GetShortcutsForPage(TabsType page)
    {
        return allShortCuts.Where(s => !s.Page.HasValue || s.Page == page);
    }

    /// <summary>
    /// Alt on the Faders page runs a command taken from the fixtures view model. The table holds no
    /// global pointer entries, so the second loop in TryExecutePointerShortcut finds nothing.
    /// </summary>
    private List<PointerShortcutDefinition> GetAllPointerShortcuts() => new()
    {
        new PointerShortcutDefinition(
            KeyModifiers.Alt,
            "Select all same fixture type faders",
            () => vm.FixturesViewModel?.SelectTheSameFadersCommand,
            TabsType.Faders),
    };

    /// <summary>
    /// Uses the same two-pass search as TryExecuteShortcut, without logging, except that the
    /// caller's parameter is passed to Execute.
    /// </summary>
    public bool TryExecutePointerShortcut(KeyModifiers eventModifiers, TabsType currentPage, TrackedKeyboardState? trackedState = null, object? parameter = null)
    {
        // Page-specific first, same as keystroke shortcuts.
        foreach (var shortcut in allPointerShortcuts.Where(s => s.Page == currentPage))
        {
            if (!shortcut.Matches(eventModifiers, trackedState)) continue;
            var command = shortcut.GetCommandIfCanExecute();
            // Unavailable commands are skipped as in the keystroke search, so a later entry with
            // the same modifiers can still run.
            if (command == null) continue;
            command.Execute(parameter);
            return true;
        }

        foreach (var shortcut in allPointerShortcuts.Where(s => !s.Page.HasValue))
        {
            if (!shortcut.Matches(eventModifiers, trackedState)) continue;
            var command = shortcut.GetCommandIfCanExecute();
            if (command == null) continue;
            command.Execute(parameter);
            return true;
        }

        return false;
    }
}
