using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Data;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State.Palettes;
using RALBENOR.Data.Palettes;
using RALBENOR.Data.Services;
using RALBENOR.Dialogs;
using RALBENOR.Utils;
using RALBENOR.ViewModels.Show;
using ReactiveUI;

namespace RALBENOR.ViewModels;

/// <summary>The palettes list: the tile collection and its toolbar (family filter chips, search, pick state,
/// select-all, delete), the per-tile commands (apply / update / unlink / rename / delete) and new palettes from the
/// current selection. Palette state lives in <see cref="IPaletteService"/>; the tiles follow the show state's
/// palettes.</summary>
public sealed class PalettesPanelViewModel : ReactiveObject, IPaletteTileHost, IDisposable
{
	/// <summary>The five attribute families, in <see cref="AttributeCategory"/> value order.</summary>
	private static readonly AttributeCategory[] CrumbOrder = { AttributeCategory.Intensity, AttributeCategory.Position, AttributeCategory.Colour, AttributeCategory.Gobo, AttributeCategory.Beam };

	private readonly IPaletteService _palettes;
	private readonly IFixtureStore _fixtures;

	/// <summary>Asks for the name and contents of a new palette.</summary>
	private readonly IPaletteSavePrompt _savePrompt;

	/// <summary>Shows the delete confirmation.</summary>
	private readonly IDialogManager _dialogs;

	/// <summary>Timing passed to the delete confirmation.</summary>
	private readonly ITimingProvider _timing;

	/// <summary>Apply outcomes as notifications.</summary>
	private readonly INotificationService _notifications;

	private readonly ILocalizationViewModel _localization;

	// Every subscription lives here; Dispose() clears it.
	private readonly CompositeDisposable _subscriptions = new();

	private ImmutableListWithValueSemantics<PaletteState>? _shownPalettes;
	private PaletteFilterChip _filterChip;
	private Guid? _pickAnchor;
	private int _pickedCount;
	private bool _allShownPicked;
	private PaletteChips _chips = PaletteChips.None;
	private string _searchText = String.Empty;

	public PalettesPanelViewModel(IPaletteService palettes, IConfigurationStore show, IFixtureStore fixtures, IPaletteSavePrompt savePrompt,
		IDialogManager dialogs, ITimingProvider timing, INotificationService notifications,
		ILocalizationViewModel localization, IScheduler uiScheduler)
	{
		_palettes = palettes ?? throw new ArgumentNullException(nameof(palettes));
		ArgumentNullException.ThrowIfNull(show);
		_fixtures = fixtures ?? throw new ArgumentNullException(nameof(fixtures));
		_savePrompt = savePrompt ?? throw new ArgumentNullException(nameof(savePrompt));
		_dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
		_timing = timing ?? throw new ArgumentNullException(nameof(timing));
		_notifications = notifications ?? throw new ArgumentNullException(nameof(notifications));
		_localization = localization ?? throw new ArgumentNullException(nameof(localization));
		ArgumentNullException.ThrowIfNull(uiScheduler);

		NewCommand = ReactiveCommand.CreateFromTask(NewPaletteFromSelectionAsync);
		MoveCommand = ReactiveCommand.Create<TileMove>(HandleMove);
		_subscriptions.Add(NewCommand);
		_subscriptions.Add(MoveCommand);
		// Index 0 is the ALL chip (a null family, prepended), and indexes 1–5 follow CrumbOrder.
		// StartFresh and ClearSearch rely on FilterChips[0] being ALL.
		FilterChips = CrumbOrder.Select(family => (AttributeCategory?)family).Prepend(null).Select(BuildFilterChip).ToList();
		// Exactly one chip is on at a time. ALL starts on, and ApplyChip keeps that rule by
		// switching the old chip off before turning the new one on.
		_filterChip = FilterChips[0];
		_filterChip.IsOn = true;

		SelectAllCommand = ReactiveCommand.Create(ToggleSelectAll);
		ClearPicksCommand = ReactiveCommand.Create(ClearPicks);
		ClearSearchCommand = ReactiveCommand.Create(ClearSearch);
		DeletePickedCommand = ReactiveCommand.CreateFromTask(DeletePickedAsync, this.WhenAnyValue(x => x.PickedCount).Select(count => count > 0));
		_subscriptions.Add(SelectAllCommand);
		_subscriptions.Add(ClearPicksCommand);
		_subscriptions.Add(ClearSearchCommand);
		_subscriptions.Add(DeletePickedCommand);

		// The reference-equality filter skips a state change that carries the same palettes list
		// instance, so the tiles are reconciled only when a new list arrives. ObserveOn moves the
		// work onto the UI scheduler because it edits the bound collections.
		_subscriptions.Add(
			show.StateChanged.Select(s => s.Palettes).DistinctUntilChanged<ImmutableListWithValueSemantics<PaletteState>>(ReferenceEqualityComparer.Instance).ObserveOn(uiScheduler).Subscribe(ReconcilePalettes));
		_subscriptions.Add(
			_palettes.Changed.ObserveOn(uiScheduler).Subscribe(RefreshTiles));
		// Skip(1) drops the current Strings value replayed on subscription. The chip labels were
		// already built from it in the constructor, so only later language changes refresh
		// captions.
		_subscriptions.Add(localization.WhenAnyValue(x => x.Strings).Skip(1).ObserveOn(uiScheduler).Subscribe(RefreshCaptions));
	}

	/// <summary>The tile collection — one <see cref="PaletteTileViewModel"/> per palette, in list order.</summary>
	public ObservableCollection<PaletteTileViewModel> Tiles { get; } = new();

	/// <summary>The <see cref="Tiles"/> that the filter chip and search pass — the only tiles in the grid.</summary>
	public ObservableCollection<PaletteTileViewModel> ShownTiles { get; } = new();

	/// <summary>The filter chips — ALL plus one per attribute family; exactly one is on at a time.</summary>
	public IReadOnlyList<PaletteFilterChip> FilterChips { get; }

	/// <summary>The toolbar search text — matched case-insensitively against each tile's name.</summary>
	public string SearchText
	{
		get => _searchText;
		set
		{
			// A null search is stored as the empty string, so Matches and NoMatchesText can call
			// Trim without a null check.
			var text = value ?? String.Empty;
			// Returning early when the text is unchanged skips the Refilter, which would otherwise
			// clear picks on hidden tiles and rebuild the shown list for nothing.
			if (text == _searchText)
			{
				return;
			}
			this.RaiseAndSetIfChanged(ref _searchText, text);
			Refilter();
		}
	}

	/// <summary>How many tiles are picked.</summary>
	public int PickedCount
	{
		get => _pickedCount;
		private set
		{
			if (_pickedCount == value)
			{
				return;
			}
			// HasPicks and PickedCountText are derived from this count, so their change
			// notifications are raised here with it.
			this.RaiseAndSetIfChanged(ref _pickedCount, value);
			this.RaisePropertyChanged(nameof(HasPicks));
			this.RaisePropertyChanged(nameof(PickedCountText));
		}
	}

	/// <summary>True iff at least one tile is picked.</summary>
	public bool HasPicks => _pickedCount > 0;

	/// <summary>'N selected' — the count beside the select-all toggle.</summary>
	public string PickedCountText => Localize("AutomationListSelectedCount", _pickedCount.ToString(CultureInfo.CurrentCulture));

	/// <summary>True iff there are shown tiles and every one of them is picked.</summary>
	public bool AllShownPicked
	{
		get => _allShownPicked;
		private set
		{
			if (_allShownPicked == value)
			{
				return;
			}
			// SelectAllTip depends on this flag, so it is re-raised whenever the flag flips.
			this.RaiseAndSetIfChanged(ref _allShownPicked, value);
			this.RaisePropertyChanged(nameof(SelectAllTip));
		}
	}

	/// <summary>The select-all toggle's tooltip, tracking <see cref="AllShownPicked"/>.</summary>
	public string SelectAllTip => Localize(AllShownPicked ? "PalettesDeselectAllToolTip" : "PalettesSelectAllToolTip");

	/// <summary>True iff the palette list has tiles while none match the filter chip and search.</summary>
	public bool NoMatches => Tiles.Count > 0 && ShownTiles.Count == 0;

	/// <summary>True iff the show has no palettes.</summary>
	public bool IsEmpty => Tiles.Count == 0;

	/// <summary>The empty-result text: names the search when one is entered, else the current filter chip.</summary>
	public string NoMatchesText => Localize("PalettesNoMatches", _searchText.Trim().Length > 0 ? _searchText.Trim() : _filterChip.Label);

	/// <summary>Selects or deselects every tile in <see cref="ShownTiles"/>.</summary>
	public ReactiveCommand<Unit, Unit> SelectAllCommand { get; }

	/// <summary>Clears the pick state.</summary>
	public ReactiveCommand<Unit, Unit> ClearPicksCommand { get; }

	/// <summary>Empties the search and resets the filter to ALL.</summary>
	public ReactiveCommand<Unit, Unit> ClearSearchCommand { get; }

	/// <summary>Deletes the picked tiles after one confirmation for the whole set.</summary>
	public ReactiveCommand<Unit, Unit> DeletePickedCommand { get; }

	/// <summary>The per-family chips as reported by the palette service.</summary>
	public PaletteChips Chips
	{
		get => _chips;
		private set => this.RaiseAndSetIfChanged(ref _chips, value);
	}

	/// <summary>'New palette' from the current selection.</summary>
	public ReactiveCommand<Unit, Unit> NewCommand { get; }

	/// <summary>Moves a tile; <see cref="TileMove.ToIndex"/> indexes <see cref="ShownTiles"/> and is mapped to the
	/// position in <see cref="Tiles"/>.</summary>
	public ReactiveCommand<TileMove, Unit> MoveCommand { get; }

	/// <summary>Applies the palette when there is a selection, otherwise selects its followers; the apply report is
	/// shown as a notification.</summary>
	public async Task ApplyAsync(PaletteTileViewModel tile)
	{
		ArgumentNullException.ThrowIfNull(tile);
		if (_palettes.HasSelection)
		{
			// ConfigureAwait(true) keeps the continuation on the UI context, since the
			// notification is raised from there.
			var report = await _palettes.ApplyAsync(tile.Id).ConfigureAwait(true);
			if (ToastFor(report, tile.Id) is { } note)
			{
				_notifications.Notify(note);
			}
		}
		else if (_palettes.SelectFollowers(tile.Id) == 0)
		{
			_notifications.Notify(tile.Name, Localize("PaletteNoFollowers"));
		}
	}

	/// <summary>Updates the palette with the current programmer values.</summary>
	public Task UpdateAsync(PaletteTileViewModel tile)
	{
		ArgumentNullException.ThrowIfNull(tile);
		return RunUpdateAsync(tile.Id);
	}

	/// <summary>Shared body of the tile's Update command and the notification's Update action.</summary>
	private async Task RunUpdateAsync(Guid tileId)
	{
		var report = await _palettes.UpdateAsync(tileId).ConfigureAwait(true);
		if (ToastFor(report, tileId) is { } note)
		{
			_notifications.Notify(note);
		}
	}

	/// <summary>Builds the notification for an apply or update report — skipped fixtures per family and closest
	/// gels — or null when there is nothing to report.</summary>
	internal AppNotification? ToastFor(PaletteApplyReport report, Guid paletteId)
	{
		// Only NotInPalette and NotOnStage skips are reported. Skips with any other reason do not
		// by themselves produce a notification.
		var notInPalette = report.Skipped.Where(skip => skip.Reason == PaletteSkipReason.NotInPalette).ToList();
		var notOnStage = report.Skipped.Where(skip => skip.Reason == PaletteSkipReason.NotOnStage).ToList();
		// A clean apply produces no notification, even when fixtures were applied. The
		// applied-count line is added only alongside at least one skip or gel line.
		if (notInPalette.Count == 0 && notOnStage.Count == 0 && report.ClosestGel.Count == 0)
		{
			return null;
		}
		var lines = new List<string>();
		if (report.FixtureCount > 0)
		{
			lines.Add(report.FixtureCount != 1
				? Localize("PaletteApplied_Many", report.FixtureCount.ToString(CultureInfo.CurrentCulture))
				: Localize("PaletteApplied_One"));
		}
		// Walking CrumbOrder gives the lines a fixed family order. Distinct lists a fixture once
		// per family even when it was skipped on several channels of that family.
		foreach (var family in CrumbOrder)
		{
			var missing = notInPalette.Where(skip => skip.Family == family).Select(skip => FixtureName(skip.FixtureId)).Distinct().ToList();
			if (missing.Count > 0)
			{
				lines.Add(Localize("PaletteSkippedNotInPalette", AttributeFamilyShortName(family), String.Join(", ", missing)));
			}
			var absent = notOnStage.Where(skip => skip.Family == family).Select(skip => FixtureName(skip.FixtureId)).Distinct().ToList();
			if (absent.Count > 0)
			{
				lines.Add(Localize("PaletteSkippedNotOnStage", AttributeFamilyShortName(family), String.Join(", ", absent)));
			}
		}
		foreach (var gel in report.ClosestGel)
		{
			lines.Add(Localize("PaletteClosestGel", FixtureName(gel.FixtureId), gel.Gel));
		}
		// The Update action is offered only when some fixture lacked values in the palette. It
		// reruns the update for the same palette id and does not wait for the result.
		NotificationAction[]? actions = notInPalette.Count > 0
			? new[] { new NotificationAction(Localize("PaletteUpdate"), () => RALBENOR.Utils.Utils.FireAndForget(RunUpdateAsync(paletteId)), true, false) }
			: null;
		return new AppNotification(report.PaletteName, String.Join("\n", lines), NotificationLevel.Information, null, null, actions);
	}

	/// <summary>Detaches the tile from its palette.</summary>
	public void Unlink(PaletteTileViewModel tile)
	{
		ArgumentNullException.ThrowIfNull(tile);
		_palettes.Unlink(tile.Id);
	}

	/// <summary>Renames the palette; blank names and unchanged names are ignored.</summary>
	public void Rename(PaletteTileViewModel tile, string? name)
	{
		ArgumentNullException.ThrowIfNull(tile);
		var trimmed = (name ?? String.Empty).Trim();
		// Names are compared after trimming, so "  Red " on a tile named "Red" counts as unchanged
		// and the service is not called.
		if (trimmed.Length == 0 || trimmed == tile.Name)
		{
			return;
		}
		_palettes.Rename(tile.Id, trimmed);
	}

	/// <summary>Deletes the palette after the confirmation, which names how many programs use it.</summary>
	public async Task DeleteAsync(PaletteTileViewModel tile)
	{
		ArgumentNullException.ThrowIfNull(tile);
		var uses = _palettes.ProgramsUsing(tile.Id);
		// The use count picks the plural form of the confirmation. Negative counts fall to the
		// "Many" text.
		var message = uses switch
		{
			0 => Localize("PaletteDeleteConfirm_None", tile.Name),
			1 => Localize("PaletteDeleteConfirm_One", tile.Name),
			_ => Localize("PaletteDeleteConfirm_Many", tile.Name, uses.ToString(CultureInfo.CurrentCulture)),
		};
		if (await _dialogs.ShowConfirmationAsync(Localize("DeleteConfirmation"), message, _timing, CancellationToken.None, null, true, "Delete").ConfigureAwait(true))
		{
			_palettes.Delete(tile.Id);
		}
	}

	/// <summary>Resets the list: clears picks, empties the search and turns the ALL chip on.</summary>
	public void StartFresh()
	{
		ClearPicks();
		SearchText = String.Empty;
		ApplyChip(FilterChips[0]);
	}

	/// <summary>Toggles the tile's pick; a newly picked tile becomes the anchor for range picks.</summary>
	public void TogglePick(PaletteTileViewModel tile)
	{
		ArgumentNullException.ThrowIfNull(tile);
		tile.IsPicked = !tile.IsPicked;
		if (tile.IsPicked)
		{
			_pickAnchor = tile.Id;
		}
		UpdateSelectedCount();
	}

	/// <summary>Picks the contiguous range of shown tiles from the anchor to the tile, or toggles the tile when the
	/// anchor is not shown.</summary>
	public void PickRange(PaletteTileViewModel tile)
	{
		ArgumentNullException.ThrowIfNull(tile);
		var shownPosition = ShownTiles.IndexOf(tile);
		if (shownPosition < 0)
		{
			return;
		}

		// The anchor is looked up among the shown tiles, not all tiles. If the anchor tile is
		// hidden or gone, the index is -1 and the click falls back to a single toggle.
		var anchor = _pickAnchor is { } anchorId
			? IndexOf(anchorId)
			: -1;
		if (anchor < 0)
		{
			TogglePick(tile);
			return;
		}

		// The range is inclusive at both ends and works in either direction. For example, anchor 5
		// and click 2 pick shown positions 2 through 5. Picks outside the range are left as they
		// are.
		for (int index = Math.Min(anchor, shownPosition); index <= Math.Max(anchor, shownPosition); index++)
		{
			ShownTiles[index].IsPicked = true;
		}
		UpdateSelectedCount();
	}

	public void Dispose() => _subscriptions.Dispose();

	// ---- filtering + pick state ------------------------------------------------

	/// <summary>Turns the chip on and the previous one off, then re-filters.</summary>
	private void ApplyChip(PaletteFilterChip chip)
	{
		if (ReferenceEquals(chip, _filterChip))
		{
			return;
		}
		_filterChip.IsOn = false;
		_filterChip = chip;
		chip.IsOn = true;
		Refilter();
	}

	/// <summary>The select-all toolbar button's action: deselect when every shown tile is picked, otherwise select them
	/// all.</summary>
	private void ToggleSelectAll()
	{
		// With no shown tiles, AllShownPicked is false, so the loop runs over nothing and picks
		// nothing.
		var pick = !AllShownPicked;
		foreach (var shown in ShownTiles) shown.IsPicked = pick;
		UpdateSelectedCount();
	}

	/// <summary>Unpicks every tile and drops the range anchor.</summary>
	private void ClearPicks()
	{
		foreach (var tile in Tiles) tile.IsPicked = false;
		_pickAnchor = null;
		UpdateSelectedCount();
	}

	/// <summary>The delete-picked action: a single pick goes through <see cref="DeleteAsync"/>, several are confirmed
	/// once and deleted together.</summary>
	private async Task DeletePickedAsync()
	{
		// After a Refilter, every picked tile is a shown tile because hidden tiles are unpicked.
		// So this reads Tiles in list order and gets only visible picks.
		var picked = Tiles.Where(tile => tile.IsPicked).ToList();
		if (picked.Count == 0)
		{
			return;
		}
		// A single pick goes through DeleteAsync so that its confirmation names the palette rather
		// than giving a count.
		if (picked.Count == 1)
		{
			await DeleteAsync(picked[0]).ConfigureAwait(true);
			return;
		}
		var ids = picked.Select(tile => tile.Id).ToList();
		var uses = _palettes.ProgramsUsing(ids);
		var count = picked.Count.ToString(CultureInfo.CurrentCulture);
		var message = uses switch
		{
			0 => Localize("PalettesDeleteManyConfirm_None", count),
			1 => Localize("PalettesDeleteManyConfirm_One", count),
			_ => Localize("PalettesDeleteManyConfirm_Many", count, uses.ToString(CultureInfo.CurrentCulture)),
		};
		if (await _dialogs.ShowConfirmationAsync(Localize("DeleteConfirmation"), message, _timing, CancellationToken.None, null, true, "Delete").ConfigureAwait(true))
		{
			_palettes.Delete(ids);
		}
	}

	/// <summary>True iff the tile passes the current filter chip and search.</summary>
	private bool Matches(PaletteTileViewModel tile)
	{
		// A null family (the ALL chip) passes every tile. A family chip keeps only tiles whose
		// Families contain that family.
		if (_filterChip.Family is { } family && !tile.Families.Contains(family))
		{
			return false;
		}
		var search = _searchText.Trim();
		return search.Length == 0 || tile.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase);
	}

	/// <summary>Recomputes the <see cref="ShownTiles"/> set in <see cref="Tiles"/> order and reconciles the collection
	/// in place; hidden tiles lose their pick.</summary>
	private void Refilter()
	{
		var shown = Tiles.Where(Matches).ToList();
		var keep = shown.ToHashSet();
		// Hidden tiles lose their pick here. This keeps PickedCount, select-all and delete-picked
		// limited to what the grid shows.
		foreach (var tile in Tiles.Where(tile => tile.IsPicked && !keep.Contains(tile))) tile.IsPicked = false;

		// Removals run backwards so the indices still to be visited do not shift. Once they are
		// done, ShownTiles holds only tiles that should stay.
		for (int index = ShownTiles.Count - 1; index >= 0; index--)
		{
			if (!keep.Contains(ShownTiles[index])) ShownTiles.RemoveAt(index);
		}
		// Insert and Move then bring ShownTiles into the order of shown, one position at a time.
		// Tiles that are already present are reused rather than re-added, so the view keeps their
		// items.
		for (int targetIndex = 0; targetIndex < shown.Count; targetIndex++)
		{
			var existing = ShownTiles.IndexOf(shown[targetIndex]);
			if (existing < 0) ShownTiles.Insert(targetIndex, shown[targetIndex]); else if (existing != targetIndex) ShownTiles.Move(existing, targetIndex);
		}

		this.RaisePropertyChanged(nameof(NoMatches));
		this.RaisePropertyChanged(nameof(NoMatchesText));
		this.RaisePropertyChanged(nameof(IsEmpty));
		UpdateSelectedCount();
	}

	/// <summary>Recounts the picks and the select-all flag.</summary>
	private void UpdateSelectedCount()
	{
		// The count is taken over all tiles, but the select-all flag looks only at shown tiles.
		// The flag is false when nothing is shown.
		PickedCount = Tiles.Count(tile => tile.IsPicked);
		AllShownPicked = ShownTiles.Count > 0 && ShownTiles.All(tile => tile.IsPicked);
	}

	private int IndexOf(Guid id)
	{
		for (int i = 0; i < ShownTiles.Count; i++)
		{
			if (ShownTiles[i].Id == id)
			{
				return i;
			}
		}
		return -1;
	}

	private int TileIndexOf(Guid id)
	{
		for (int i = 0; i < Tiles.Count; i++)
		{
			if (Tiles[i].Id == id)
			{
				return i;
			}
		}
		return -1;
	}

	/// <summary>The tile's summary line built from <see cref="PaletteSummary"/>, or null when there is nothing to
	/// describe.</summary>
	private string? Summarize(PaletteState palette)
	{
		var parts = PaletteSummary.Describe(palette, FixtureFor);
		if (parts.Count == 0)
		{
			return null;
		}
		var pieces = new List<string>();
		for (int i = 0; i < parts.Count; i++)
		{
			var text = SummaryPart(parts[i]);
			// A NegativeCloseGel part that directly follows a CloseGel part is appended to that
			// piece. For example, "CTO 1/2" and "Minus 1/4" become one piece joined by a space,
			// not two joined by " · ".
			if (parts[i].Channel is ChannelType.NegativeCloseGelColourTemperatureMired && i > 0 && parts[i - 1].Channel is ChannelType.CloseGelColourTemperatureMired)
			{
				pieces[^1] += " " + text;
			}
			else
			{
				pieces.Add(text);
			}
		}
		return String.Join(" · ", pieces);
	}

	private string SummaryPart(PaletteSummaryPart part)
	{
		if (part.Kind is PaletteSummaryKind.Spot)
		{
			return Localize("PaletteSummarySpot");
		}
		var family = part.Kind switch
		{
			PaletteSummaryKind.Intensity => AttributeFamilyShortName(AttributeCategory.Intensity),
			PaletteSummaryKind.Gobo => AttributeFamilyShortName(AttributeCategory.Gobo),
			PaletteSummaryKind.Beam => part.Channel is { } channel ? CompareLabel(channel) : AttributeFamilyShortName(AttributeCategory.Beam),
			_ => AttributeFamilyShortName(AttributeCategory.Colour),
		};
		var name = part.Number is { } number ? family + " " + number.ToString(CultureInfo.CurrentCulture) : family;
		if (part.Varies)
		{
			return Localize("PaletteSummaryVaries", name);
		}
		if (part.Colour is { } colour)
		{
			return Localize("PaletteSummaryRgb", Channel(colour.R), Channel(colour.G), Channel(colour.B));
		}
		// Level is a 0–1 fraction shown as a percent, with halves rounded away from zero. For
		// example, 0.125 becomes "13%" and a null level becomes "0%".
		return part.Slot is not null
			? name + " " + part.Slot
			: name + " " + (Math.Round(part.Level.GetValueOrDefault() * 100d, MidpointRounding.AwayFromZero)).ToString(CultureInfo.CurrentCulture) + "%";
	}

	private string CompareLabel(ChannelType channel)
	{
		var key = "ChannelType" + channel;
		var localized = Localize(key);
		// If the lookup returns the key unchanged, no translation exists, so the enum name is
		// shown instead of "ChannelType…".
		return localized == key ? channel.ToString() : localized;
	}

	/// <summary>
	/// The value is clamped to 0–1 and then scaled to 0–255 with halves rounded up. For example,
	/// 0.5 gives 127.5, which becomes 128, and 1.3 gives 255.
	/// </summary>
	private static string Channel(double value) =>
		((int)Math.Round(Math.Clamp(value, 0d, 1d) * 255d, MidpointRounding.AwayFromZero)).ToString(CultureInfo.CurrentCulture);

	/// <summary>'New palette': drafts from the current selection, asks for name and contents, then saves.</summary>
	private async Task NewPaletteFromSelectionAsync()
	{
		var draft = _palettes.Draft();
		// A draft with no families means nothing selected can be stored. The user is told to
		// select fixtures, and no prompt is shown.
		if (draft.Families.Count == 0)
		{
			_notifications.Notify(Localize("PalettesHeader"), Localize("PaletteSelectFixturesFirst"));
			return;
		}
		var answer = await _savePrompt.AskAsync(draft, NextDefaultName()).ConfigureAwait(true);
		if (answer is null)
		{
			return;
		}
		var name = answer.Name.Trim();
		// A blank name or an answer with every family unticked cancels the save without a notice.
		if (name.Length == 0 || answer.Families.Count == 0)
		{
			return;
		}
		// The service returns null when it saved nothing, and only that case gets a notice.
		if (_palettes.Save(name, answer.Families, answer.PositionAs) is null)
		{
			_notifications.Notify(Localize("PalettesHeader"), Localize("PaletteNothingToSave"));
		}
	}

	/// <summary>The first default palette name, numbered from one past the tile count, that no tile already uses.</summary>
	private string NextDefaultName()
	{
		// Taken names are compared case-insensitively, so "palette 4" blocks "Palette 4".
		var taken = Tiles.Select(tile => tile.Name).ToHashSet(StringComparer.CurrentCultureIgnoreCase);
		// The candidates start one past the tile count, and there are Count + 100 of them. For
		// example, with 3 tiles the numbers 4 through 106 are tried. At most Count names are
		// taken, so First finds a free one as long as each number formats to a distinct name.
		return Enumerable.Range(Tiles.Count + 1, Tiles.Count + 100)
			.Select(n => Localize("PaletteDefaultName", n.ToString(CultureInfo.CurrentCulture)))
			.First(name => !taken.Contains(name));
	}

	/// <summary>The filter chip's label: the family's short name, or 'All' when no family is chosen.</summary>
	private string FamilyBadge(AttributeCategory? family) => family is { } chosen ? AttributeFamilyShortName(chosen) : Localize("PalettesFilterAll");

	/// <summary>Refreshes the localized texts: chip labels, tile summaries, tile states and captions.</summary>
	private void RefreshCaptions(IReadOnlyDictionary<string, string> _)
	{
		foreach (var filterChip in FilterChips)
		{
			filterChip.Label = FamilyBadge(filterChip.Family);
		}
		// Summaries are rebuilt from the last palettes list received, because their text is
		// localized. The tiles are matched by id.
		if (_shownPalettes is { } shown)
		{
			foreach (var palette in shown)
			{
				var tileIndex = TileIndexOf(palette.Id);
				if (tileIndex >= 0)
				{
					Tiles[tileIndex].Summary = Summarize(palette);
				}
			}
		}
		RefreshTiles();
		this.RaisePropertyChanged(nameof(PickedCountText));
		this.RaisePropertyChanged(nameof(SelectAllTip));
		this.RaisePropertyChanged(nameof(NoMatchesText));
	}

	/// <summary>Reconciles the tiles with the show's palettes by id, in position order, reusing existing tiles.</summary>
	private void ReconcilePalettes(ImmutableListWithValueSemantics<PaletteState> palettes)
	{
		_shownPalettes = palettes;
		// Tiles follow Position order, not the order of the list.
		var ordered = palettes.OrderBy(palette => palette.Position).ToList();

		var keep = ordered.Select(palette => palette.Id).ToHashSet();
		// Vanished tiles are removed first, walking backwards, so the insert and move pass below
		// sees only surviving tiles.
		for (int index = Tiles.Count - 1; index >= 0; index--)
		{
			if (!keep.Contains(Tiles[index].Id))
			{
				Tiles.RemoveAt(index);
			}
		}
		for (int index = 0; index < ordered.Count; index++)
		{
			var palette = ordered[index];
			var currentIndex = TileIndexOf(palette.Id);
			PaletteTileViewModel tile;
			if (currentIndex < 0)
			{
				// New tiles are created only for ids not already present. Existing tiles are
				// moved, which keeps their pick state and identity.
				tile = new PaletteTileViewModel(palette.Id, this);
				Tiles.Insert(index, tile);
			}
			else
			{
				tile = Tiles[currentIndex];
				if (currentIndex != index)
				{
					Tiles.Move(currentIndex, index);
				}
			}
			tile.Show(palette);
			tile.Summary = Summarize(palette);
		}
		// Refilter runs after the reorder so that ShownTiles picks up added, removed and moved
		// tiles. RefreshTiles follows so new tiles get their service state and the chips are
		// recomputed.
		Refilter();
		RefreshTiles();
	}

	/// <summary>Re-reads each tile's state and the chips from the palette service.</summary>
	private void RefreshTiles()
	{
		foreach (var tile in Tiles)
		{
			tile.State = _palettes.TileState(tile.Id);
		}
		RefreshChips();
	}

	/// <summary>Recomputes <see cref="Chips"/> from the palette service, one per attribute family.</summary>
	private void RefreshChips() => Chips = new PaletteChips(
		_palettes.ChipFor(AttributeCategory.Intensity),
		_palettes.ChipFor(AttributeCategory.Position),
		_palettes.ChipFor(AttributeCategory.Colour),
		_palettes.ChipFor(AttributeCategory.Gobo),
		_palettes.ChipFor(AttributeCategory.Beam));

	/// <summary>Drag-end → <see cref="IPaletteService.Move"/> with the target index in the full palette list.</summary>
	private void HandleMove(TileMove move)
	{
		if (move.Item is not PaletteTileViewModel tile || move.ToIndex < 0 || move.ToIndex >= ShownTiles.Count)
		{
			return;
		}
		// ToIndex is a position in ShownTiles and is translated to the full list through the tile
		// currently there. For example, with Tiles A, B, C, D and B hidden, ToIndex 1 is C and
		// becomes 2. Indexes outside the shown range are ignored.
		_palettes.Move(tile.Id, Tiles.IndexOf(ShownTiles[move.ToIndex]));
	}

	/// <summary>A filter chip: its label and the family's icon (none for ALL).</summary>
	private PaletteFilterChip BuildFilterChip(AttributeCategory? family) => new(family, FamilyBadge(family),
		family is { } chosen ? PaletteTileViewModel.IconOf(chosen) : null, ApplyChip);

	/// <summary>The toolbar's clear button: empty the search and reset the filter to ALL.</summary>
	private void ClearSearch()
	{
		SearchText = String.Empty;
		ApplyChip(FilterChips[0]);
	}

	/// <summary>
	/// This overload matches the Unit stream from the service's Changed signal.
	/// </summary>
	private void RefreshTiles(Unit _) => RefreshTiles();

	/// <summary>The fixture record for an id; unknown ids yield null.</summary>
	private FixtureRecord? FixtureFor(Guid id) => _fixtures.Current.Fixtures.GetValueOrDefault(id);

	/// <summary>A fixture's display name, or its id string when the fixture is unknown.</summary>
	private string FixtureName(Guid id) => _fixtures.Current.Fixtures.TryGetValue(id, out var record) ? record.Name : id.ToString("D");

	/// <summary>The localized short name of an attribute family.</summary>
	private string AttributeFamilyShortName(AttributeCategory category) => category switch
	{
		AttributeCategory.Intensity => Localize("MainAttributesIntensity"),
		AttributeCategory.Position => Localize("MainAttributesPosition"),
		AttributeCategory.Colour => Localize("MainAttributesColour"),
		AttributeCategory.Gobo => Localize("MainAttributesGobo"),
		AttributeCategory.Beam => Localize("MainAttributesBeam"),
		_ => Localize(category.ToString()),
	};

	private string Localize(string key) => _localization.FindLocalizedStringOrReturnTheKey(key);
	/// <summary>
	/// The arguments are formatted with the current culture into the localized pattern. A missing
	/// key is used as the pattern itself.
	/// </summary>
	private string Localize(string key, params object[] args) => String.Format(CultureInfo.CurrentCulture, Localize(key), args);
}
