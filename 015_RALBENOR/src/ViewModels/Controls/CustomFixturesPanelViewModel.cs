/*
 * Keeps a checkbox list of custom fixtures, grouped by name, in step with the fixture provider,
 * and runs the panel's bulk actions on the checked entries. RefreshList rebuilds the groups from
 * the provider and hooks each entry's PropertyChanged, so every checkbox change flows through
 * RefreshSelectionState into SelectedCount, the localized count text and the select-all flag. The
 * duplicate, delete and export commands are enabled only while SelectedCount is above zero.
 * Duplicate, import and the two editor paths write to the provider or wait for the editor, then
 * call RefreshList themselves; delete goes through the command manager and hands RefreshList to
 * the delete command.
 */
using RALBENOR.Data.Models.Patch;
using RALBENOR.Dialogs;
using RALBENOR.Commands.Core;
using RALBENOR.Commands.Fixtures;
using RALBENOR.Models;
using RALBENOR.Mutations;
using RALBENOR.Utils;
using RALBENOR.Data.Services;
using RALBENOR.Data.ViewModels;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Avalonia.ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Threading;
using System.Text.Json;

namespace RALBENOR.ViewModels.Controls;

/// <summary>
/// View model for the Custom Fixtures settings panel.
/// Owns the selectable list of fixtures grouped by name, and exposes commands for
/// duplicate / delete / import / export / select / edit operations.
/// </summary>
public sealed partial class CustomFixturesPanelViewModel : ReactiveObject
{
    private readonly ICustomFixtureProvider _customFixtureProvider;
    private readonly ICommandManager _commandManager;
    private readonly IDialogManager _dialogManager;
    private readonly ILocalizationViewModel _localization;
    private readonly string _femuExtension;
    private readonly IFixtureStore _fixtureStore;
    private readonly IMutationDispatcher _dispatcher;
    /// <summary>
    /// Receives the fixture to edit, or null for a blank one; a non-null result is the only signal
    /// used here to rebuild the list.
    /// </summary>
    private readonly Func<CustomFixtureV2?, CancellationToken, Task<CustomFixtureV2?>> _openEditor;
    private readonly ObservableCollection<CustomFixtureGroup> _fixtureGroups = new();
    /// <summary>
    /// Derived from the IsSelected flags and written only by RefreshSelectionState; it also drives
    /// the enabled state of the bulk commands.
    /// </summary>
    [Reactive] private int _selectedCount;

    /// <summary>
    /// Re-formats the localized template each time SelectedCount changes, with the count as
    /// argument {0}; for example, 3 checked entries fill {0} with 3.
    /// </summary>
    private readonly ObservableAsPropertyHelper<string> _selectedCountText;
    [Reactive] private bool _hasFixtures;
    [Reactive] private bool _isSelectAllChecked;

    private readonly ICommand _duplicateSelectedCommand;
    private readonly ICommand _deleteSelectedCommand;
    private readonly ICommand _exportSelectedCommand;
    private readonly ICommand _importCommand;
    private readonly ICommand _toggleSelectAllCommand;
    private readonly ICommand _editFixtureCommand;
    private readonly ICommand _openEditorCommand;

    public CustomFixturesPanelViewModel(
        ICustomFixtureProvider customFixtureProvider,
        ICommandManager commandManager,
        IDialogManager dialogManager,
        ILocalizationViewModel localization,
        string femuExtension,
        // Opens the editor and returns the resulting fixture (or null on cancel).
        Func<CustomFixtureV2?, CancellationToken, Task<CustomFixtureV2?>> openEditor,
        IFixtureStore fixtureStore,
        IMutationDispatcher dispatcher)
    {
        _customFixtureProvider = customFixtureProvider;
        _commandManager = commandManager;
        _dialogManager = dialogManager;
        _localization = localization;
        _femuExtension = femuExtension;
        _openEditor = openEditor;
        _fixtureStore = fixtureStore ?? throw new ArgumentNullException(nameof(fixtureStore));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));

        // Shared as the can-execute signal of the duplicate, delete and export commands, so they
        // turn on at a count of 1 and off again at 0.
        var hasSelection = this.WhenAnyValue(x => x.SelectedCount, count => count > 0);

        _selectedCountText = this.WhenAnyValue(x => x.SelectedCount)
                .Select(count => string.Format(_localization.FindLocalizedStringOrReturnTheKey("CustomFixturesSelectedCount"), count))
                .ToProperty(this, x => x.SelectedCountText);
        _duplicateSelectedCommand = ReactiveCommand.Create(OnDuplicateSelected, hasSelection);
        _deleteSelectedCommand = ReactiveCommand.CreateFromTask(OnDeleteSelected, hasSelection);
        _exportSelectedCommand = ReactiveCommand.CreateFromTask(OnExportSelected, hasSelection);
        // Import, select-all toggle, edit and open-editor have no can-execute condition and are
        // always enabled.
        _importCommand = ReactiveCommand.CreateFromTask(OnImport);
        _toggleSelectAllCommand = ReactiveCommand.Create(OnToggleSelectAll);
        _editFixtureCommand = ReactiveCommand.CreateFromTask<SelectableItem<CustomFixtureV2>>(OnEditFixture);
        _openEditorCommand = ReactiveCommand.CreateFromTask(OnOpenEditor);

        // Runs last, after the count-text subscription exists, so the first SelectedCount and
        // HasFixtures values already reach the bound properties.
        RefreshList();
    }

    // ===== Public collection =====
    public ObservableCollection<CustomFixtureGroup> FixtureGroups => _fixtureGroups;

    // ===== Public services the panel still needs =====
    public ICustomFixtureProvider CustomFixtureProvider => _customFixtureProvider;
    public ILocalizationViewModel Localization => _localization;

    // ===== Selection summary =====
    public string SelectedCountText => _selectedCountText.Value;

    // ===== Commands =====
    public ICommand DuplicateSelectedCommand => _duplicateSelectedCommand;
    public ICommand DeleteSelectedCommand => _deleteSelectedCommand;
    public ICommand ExportSelectedCommand => _exportSelectedCommand;
    public ICommand ImportCommand => _importCommand;
    public ICommand ToggleSelectAllCommand => _toggleSelectAllCommand;
    public ICommand EditFixtureCommand => _editFixtureCommand;
    public ICommand OpenEditorCommand => _openEditorCommand;

    // ===== Helpers =====
    private IEnumerable<SelectableItem<CustomFixtureV2>> AllModes => _fixtureGroups.SelectMany(g => g.Modes);

    private IReadOnlyList<SelectableItem<CustomFixtureV2>> GetSelectedItems() =>
        AllModes.Where(m => m.IsSelected).ToList();

    public void RefreshSelectionState()
    {
        // Recompute count and IsSelectAll control; called from each child's IsSelected change.
        SelectedCount = AllModes.Count(m => m.IsSelected);
        var items = AllModes.ToList();
        // On an empty list All would return true, so the Count check keeps the select-all box
        // unchecked when there is nothing to select.
        IsSelectAllChecked = items.Count > 0 && items.All(m => m.IsSelected);
    }

    public void RefreshList()
    {
        // Reset selection on rebuild — the previous SelectableItem instances get replaced.
        foreach (var g in _fixtureGroups)
        {
            foreach (var m in g.Modes)
            {
                // The old items are detached first so that, once replaced, they can no longer
                // trigger RefreshSelectionState.
                m.PropertyChanged -= OnModeSelectionChanged;
            }
        }

        var fixtures = _customFixtureProvider.GetAllFixturesV2();
        _fixtureGroups.Clear();

        // Fixtures sharing a Name become modes of one group, and groups keep first-appearance
        // order: A1, B, A2 gives group A with A1 and A2, then group B.
        foreach (var group in fixtures.GroupBy(f => f.Name))
        {
            var cg = new CustomFixtureGroup(group.Key);
            foreach (var mode in group)
            {
                var selectable = new SelectableItem<CustomFixtureV2>(mode);
                // Hooked before the item is added, so no selection change on a listed item is
                // missed.
                selectable.PropertyChanged += OnModeSelectionChanged;
                cg.Modes.Add(selectable);
            }
            _fixtureGroups.Add(cg);
        }

        HasFixtures = _fixtureGroups.Count > 0;
        RefreshSelectionState();
    }

    private void OnModeSelectionChanged(object? _, PropertyChangedEventArgs args)
    {
        // Other property changes on an item are ignored; only checkbox changes affect the summary.
        if (args.PropertyName == nameof(SelectableItem<CustomFixtureV2>.IsSelected))
        {
            RefreshSelectionState();
        }
    }

    private void OnToggleSelectAll()
    {
        var items = AllModes.ToList();
        // If every entry is checked, all are cleared; otherwise all are checked. With 2 of 3
        // checked, all 3 become checked; on an empty list there is nothing to set.
        var newState = !items.All(m => m.IsSelected);
        foreach (var item in items)
        {
            item.IsSelected = newState;
        }
        // Called once more after the loop so the summary is correct even when the list is empty.
        RefreshSelectionState();
    }

    private void OnDuplicateSelected()
    {
        foreach (var item in GetSelectedItems())
        {
            if (item.Value is null) continue;
            // A record copy with a fresh Id, so it never collides with the original. "Par" becomes
            // "Par (Copy)", which forms its own group on rebuild, and copying that copy yields
            // "Par (Copy) (Copy)".
            var clone = item.Value with
            {
                Id = Guid.NewGuid(),
                Name = item.Value.Name + " (Copy)",
            };
            _customFixtureProvider.AddOrReplaceV2(clone);
        }

        // One rebuild after all copies are added, not one per copy.
        RefreshList();
    }

    internal async Task OnDeleteSelected(CancellationToken ct)
    {
        var selected = GetSelectedItems();
        if (selected.Count == 0)
        {
            return;
        }

        var models = selected
            .Where(m => m.Value is not null)
            .Select(m => m.Value!)
            .ToList();

        if (models.Count == 0)
        {
            return;
        }

        var deleteCommand = new DeleteCustomFixturesCommand(_customFixtureProvider, models, RefreshList);
        // Unpatching is built from the Ids of the fixtures being deleted; when it returns null,
        // only the delete runs.
        IUndoableCommand? unpatch = UnpatchFixtureDefinitions.CreateCommand(_fixtureStore, models.Select(m => m.Id).ToList(), _dispatcher);

        if (unpatch is null)
        {
            await _commandManager.ExecuteAsync(deleteCommand, ct);
            return;
        }

        // Unpatch and delete go to the command manager as one command rather than two, with
        // unpatch listed first; the description includes the count, for example "Delete 2 custom
        // fixture(s)…".
        var compound = new CompoundCommand(
            $"Delete {models.Count} custom fixture(s) and unpatch their patched instances",
            [unpatch, deleteCommand]);
        await _commandManager.ExecuteAsync(compound, ct);
    }

    private async Task OnExportSelected(CancellationToken ct)
    {
        var selected = GetSelectedItems();
        if (selected.Count == 0)
        {
            return;
        }

        // ConfigureAwait(false) lets the rest of the method run off the UI thread, which is
        // possible because the loop below only writes files and touches no bound state.
        string folder = await _dialogManager.ShowBrowseFolderDialogAsync(ct).ConfigureAwait(false);
        if (string.IsNullOrEmpty(folder))
        {
            return;
        }

        foreach (SelectableItem<CustomFixtureV2> item in selected)
        {
            if (item.Value is null)
            {
                continue;
            }

            CustomFixtureV2 fixture = item.Value;
            string fileName = ExportFileNaming(folder, fixture.Name, _femuExtension);
            // Each file holds a one-element array, the same shape OnImport reads back, so an
            // exported file can be imported again.
            string json = JsonSerializer.Serialize(new[] { fixture }, new JsonSerializerOptions { WriteIndented = true });

            // Each file is written before the next name is chosen, so two checked fixtures both
            // named "Par" become "Par.femu" and "Par (1).femu".
            await File.WriteAllTextAsync(Path.Combine(folder, fileName), json, ct);
        }
    }

    /// <summary>
    /// The extension is joined with a dot here, so it is passed in without one.
    /// </summary>
    private static string ExportFileNaming(string directory, string fixtureName, string extension)
    {
        string baseName = fixtureName + "." + extension;
        if (!File.Exists(Path.Combine(directory, baseName)))
        {
            return baseName;
        }

        int counter = 1;
        // The counter climbs until a free name is found: with "Par.femu" and "Par (1).femu" taken,
        // this returns "Par (2).femu".
        do
        {
            baseName = $"{fixtureName} ({counter}).{extension}";
            counter++;
        } while (File.Exists(Path.Combine(directory, baseName)));

        return baseName;
    }

    private async Task OnImport(CancellationToken ct)
    {
        string localized = _localization.FindLocalizedStringOrReturnTheKey("CustomFixtures");
        // ConfigureAwait(true) here and on the file read keeps the continuation on the captured
        // context.
        string fileName = await _dialogManager.ShowBrowseFileDialogAsync(localized, _femuExtension, ct).ConfigureAwait(true);

        if (string.IsNullOrEmpty(fileName))
        {
            return;
        }

        string json = await File.ReadAllTextAsync(fileName, ct).ConfigureAwait(true);
        // An empty file ends the import quietly.
        if (string.IsNullOrEmpty(json))
        {
            return;
        }

        // The file must hold a JSON array of fixtures; a literal null, or a file that is not such
        // JSON, gives null here and the import stops.
        CustomFixtureV2[]? installedFixtures = null;
        try
        {
            // Only JsonException is caught; a read or other failure propagates out of the command.
            installedFixtures = JsonSerializer.Deserialize<CustomFixtureV2[]>(json);
        }
        catch (JsonException)
        {
        }
        if (installedFixtures is null)
        {
            return;
        }

        foreach (CustomFixtureV2 installedFixture in installedFixtures)
        {
            // Fixtures are handed to the provider one by one in file order, before any refresh.
            _customFixtureProvider.AddOrReplaceV2(installedFixture);
        }

        // OnImport resumes on the UI thread, where the bound collection is rebuilt.
        RefreshList();
    }

    /// <summary>
    /// Open the editor with an empty (blank) fixture scaffold so the user can author a new
    /// fixture from scratch. Refreshes the list once a new fixture was returned.
    /// </summary>
    private async Task OnOpenEditor(CancellationToken ct)
    {
        // Passing null asks for a blank fixture; a null result means the editor returned nothing
        // and the list is left as is.
        CustomFixtureV2? created = await _openEditor(null, ct);
        if (created is not null)
        {
            RefreshList();
        }
    }

    /// <summary>
    /// Open the editor for the given fixture and refresh when changes were saved.
    /// </summary>
    private async Task OnEditFixture(SelectableItem<CustomFixtureV2> item, CancellationToken ct)
    {
        if (item.Value is null)
        {
            return;
        }

        // The list is rebuilt only when the editor returns a fixture, which also clears the
        // current selection.
        CustomFixtureV2? updated = await _openEditor(item.Value, ct);
        if (updated is not null)
        {
            RefreshList();
        }
    }
}
