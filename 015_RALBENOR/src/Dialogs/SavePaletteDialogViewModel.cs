/*
 * Builds the state behind the save-palette dialog from a PaletteDraft. Each draft family becomes a
 * tickable row with a localized label and icon, and Save stays enabled only while the name has
 * non-whitespace text and at least one row is ticked. The Position choice follows the Position
 * row's tick, as long as the draft allows spot saving. Save and Cancel both set Result before
 * raising CloseRequested, so a listener that reads Result on close already sees the answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Services;
using ReactiveUI;

namespace RALBENOR.Dialogs;

/// <summary>
/// Model for the save-palette dialog: name box, the ticked attribute families, and the Position choice.
/// Nothing is committed until the user confirms; the caller reads <see cref="Result"/> once the
/// window closes, and a null result means cancelled.
/// </summary>
public sealed class SavePaletteDialogViewModel : ReactiveObject
{
    private string _name;
    private bool _positionAsSpot = true;
    private readonly ObservableAsPropertyHelper<bool> _showsPositionChoice;
    private readonly IReadOnlyDictionary<string, string> _localizationStrings;

    public SavePaletteDialogViewModel(
        PaletteDraft draft,
        string suggestedName,
        IReadOnlyDictionary<string, string> localizationStrings)
    {
        ArgumentNullException.ThrowIfNull(draft);
        _localizationStrings = localizationStrings ?? throw new ArgumentNullException(nameof(localizationStrings));
        _name = suggestedName ?? string.Empty;

        // Rows keep the draft's order, and the saved answer lists the ticked families in that same
        // order.
        Families = draft.Families.Select(Translate).ToList();
        CanSaveSpot = draft.CanSaveSpot;

        // With no families, a constant false keeps Save disabled. Otherwise the flag is true while
        // any row is ticked, and it is re-evaluated whenever a row's IsTicked changes.
        IObservable<bool> anyTicked = Families.Count == 0
            ? Observable.Return(false)
            : Families.Select(x => x.WhenAnyValue(r => r.IsTicked)).CombineLatest(flags => flags.Any(v => v));

        // A whitespace-only name such as "   " disables Save. A name like " Warm " is allowed and
        // is saved trimmed as "Warm".
        IObservable<bool> canSave = this
            .WhenAnyValue(x => x.Name)
            .Select(name => !string.IsNullOrWhiteSpace(name))
            .CombineLatest(anyTicked, (hasName, ticked) => hasName && ticked);

        // The choice is fixed at false when there is no Position row or the draft cannot save
        // spots. Otherwise it tracks the row's IsTicked, seeded from the row's current value so
        // the first read already matches the row.
        _showsPositionChoice = Families
            .FirstOrDefault(f => f.Family == AttributeCategory.Position)
            is { } positionRow
                ? (CanSaveSpot ? positionRow.WhenAnyValue(r => r.IsTicked) : Observable.Return(false))
                   .ToProperty(this, x => x.ShowsPositionChoice, initialValue: CanSaveSpot && positionRow.IsTicked)
                : Observable.Return(false).ToProperty(this, x => x.ShowsPositionChoice, initialValue: false);

        SaveCommand = ReactiveCommand.Create(Save, canSave);
        CancelCommand = ReactiveCommand.Create(Cancel);
    }

    /// <summary>Raised so the view can close itself.</summary>
    public event EventHandler CloseRequested;

    public IReadOnlyDictionary<string, string> LocalizationStrings => _localizationStrings;
    public string Title => T("PaletteSaveTitle");

    public string Name
    {
        get => _name;
        set => this.RaiseAndSetIfChanged(ref _name, value);
    }

    /// <summary>Whether Position may be saved as a shared spot.</summary>
    public bool CanSaveSpot { get; }

    /// <summary>Position choice only appears when it is ticked AND the show could save it as a spot.</summary>
    public bool ShowsPositionChoice => _showsPositionChoice.Value;

    /// <summary>True when Position is saved as a spot rather than per fixture.</summary>
    public bool PositionAsSpot
    {
        get => _positionAsSpot;
        set
        {
            this.RaiseAndSetIfChanged(ref _positionAsSpot, value);
            // Both radio bindings share one backing field, so the inverse property must be
            // announced too or its button would show a stale state.
            this.RaisePropertyChanged(nameof(PositionAsEachFixture));
        }
    }

    public bool PositionAsEachFixture
    {
        get => !PositionAsSpot;
        set => PositionAsSpot = !value;
    }

    public string PositionAsSpotLabel => T("PaletteSavePositionSpot");
    public string PositionAsEachFixtureLabel => T("PaletteSavePositionEachFixture");

    public IReadOnlyList<SavePaletteFamilyRow> Families { get; }

    public ReactiveCommand<Unit, Unit> SaveCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }

    /// <summary>Null when the user cancelled.</summary>
    public PaletteSaveAnswer Result { get; private set; }

    private void Save()
    {
        // PositionAsSpot starts true, so the CanSaveSpot check is what turns a choice the user
        // never saw into EachFixture.
        Result = new PaletteSaveAnswer(
            Name.Trim(),
            Families
                .Where(f => f.IsTicked)
                .Select(f => f.Family)
                .ToList(),
            CanSaveSpot && PositionAsSpot ? PalettePositionAs.Spot : PalettePositionAs.EachFixture);
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void Cancel()
    {
        Result = null;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Maps each known family to a localization key and an icon class. A family missing from this
    /// table falls back in Translate.
    /// </summary>
    private static readonly Dictionary<AttributeCategory, (string LabelKey, string Icon)> Descriptors = new()
    {
        [AttributeCategory.Intensity] = ("MainAttributesIntensity", "fa-light fa-sun"),
        [AttributeCategory.Position] = ("MainAttributesPosition", "fa-thin fa-arrows-up-down-left-right"),
        [AttributeCategory.Colour]   = ("MainAttributesColour", "fa-solid fa-palette"),
        [AttributeCategory.Gobo]     = ("MainAttributesGobo", "fa-circle-nodes"),
        [AttributeCategory.Beam]     = ("MainAttributesBeam", "fa-arrows-to-circle"),
    };

    /// <summary>
    /// An unknown family gets its enum name as the label and an empty icon. A known key with no
    /// translation shows the key itself through T.
    /// </summary>
    private SavePaletteFamilyRow Translate(PaletteDraftFamily family)
        => new(
            family.Family,
            Descriptors.TryGetValue(family.Family, out var d) ? T(d.LabelKey) : family.Family.ToString(),
            Descriptors.TryGetValue(family.Family, out d) ? d.Icon : string.Empty,
            family.Ticked);

    private string T(string key)
        => _localizationStrings.TryGetValue(key, out var value) ? value : key;
}
