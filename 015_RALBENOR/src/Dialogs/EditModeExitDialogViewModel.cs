using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using RALBENOR.Data.Services;
using RALBENOR.Mutations;
using ReactiveUI;

namespace RALBENOR.Dialogs;

/// <summary>
/// Model for the edit-mode exit dialog: one row per pending attribute change with a Keep tick, and
/// the Save / Discard / Stay choice. The presenter reads <see cref="Result"/> once the window
/// closes; a null result means the window was closed without a choice.
/// </summary>
public sealed class EditModeExitDialogViewModel : ReactiveObject
{
    private readonly IReadOnlyDictionary<string, string> _localizationStrings;

    public EditModeExitDialogViewModel(EditChangeReview review, IReadOnlyDictionary<string, string> localizationStrings)
    {
        ArgumentNullException.ThrowIfNull(review);
        _localizationStrings = localizationStrings ?? throw new ArgumentNullException(nameof(localizationStrings));

        // Review labels resolve through the current strings; a missing key falls back to the
        // English text the label carries.
        Classifications = review.Changes
            .Select(change => new AttributeChangeRow(change, Localize))
            .ToList();
        // Setup changes have no Keep tick; each key resolves with its arguments as the labels do.
        SetupChanges = review.SetupChanges
            .Select(setup => Localize(new ReviewText(setup.ToString(), setup.ResourceKey, setup.Args.Select(ReviewText.Literal).ToList())))
            .ToList();

        SaveSelectedCommand = ReactiveCommand.Create(SaveSelected);
        DiscardAllCommand = ReactiveCommand.Create(DiscardAll);
        CancelCommand = ReactiveCommand.Create(Cancel);
    }

    /// <summary>Raised so the view can close itself.</summary>
    public event EventHandler? CloseRequested;

    /// <summary>The pending changes, all ticked to keep at first.</summary>
    public IReadOnlyList<AttributeChangeRow> Classifications { get; }

    /// <summary>The setup changes (patches, deletes, renames), one text each.</summary>
    public IReadOnlyList<string> SetupChanges { get; }

    public string SaveLabel => T(ConstStrings.Save);
    public string DiscardLabel => T(ConstStrings.LiveEditDiscardAll);
    public string StayLabel => T(ConstStrings.LiveEditStay);

    public ReactiveCommand<Unit, Unit> SaveSelectedCommand { get; }
    public ReactiveCommand<Unit, Unit> DiscardAllCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }

    /// <summary>Null when the window closed without a choice.</summary>
    public EditExitDecision? Result { get; private set; }

    private void SaveSelected()
    {
        // Each ticked row keeps its own attribute of its program; unticked rows are left out.
        var keep = Classifications
            .Where(row => row.IsSelected)
            .Select(row => new ChangeSelection(row.ProgramId, row.Key))
            .ToHashSet();
        Close(new EditExitDecision(ExitAction.Save, keep));
    }

    // Discard all keeps nothing, whatever rows are ticked.
    private void DiscardAll() => Close(new EditExitDecision(ExitAction.Discard, Array.Empty<ChangeSelection>()));

    private void Cancel() => Close(new EditExitDecision(ExitAction.Stay, Array.Empty<ChangeSelection>()));

    private void Close(EditExitDecision decision)
    {
        Result = decision;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private string Localize(ReviewText text)
        => text.Resolve(key => _localizationStrings.TryGetValue(key, out var value) ? value : null);

    /// <summary>
    /// A missing key shows the key itself, which keeps untranslated text visible instead of blank.
    /// </summary>
    private string T(string key)
        => _localizationStrings.TryGetValue(key, out var value) ? value : key;
}
