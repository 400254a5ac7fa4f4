/*
 * Drives a three-level browser over the GDTF library: manufacturers, then the chosen
 * manufacturer's fixtures, then the chosen fixture's modes. Choosing a node through SelectedNode
 * moves one level deeper and rebuilds FixtureBrowser from the library store, and the left and
 * right commands step between levels. Each level keeps its own filter text, which is saved before
 * a level is left and restored when the browser is rebuilt. Building the mode level also creates a
 * FixturePresenter per mode and caches it under the node's Id. Importing files always returns to
 * the manufacturer level.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using RALBENOR.Commands;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Fixtures.Gdtf;
using RALBENOR.Data.Models.Selection;
using RALBENOR.DependencyInjection;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Models;
using RALBENOR.ViewModels.Show;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.Models;

public sealed partial class GdtfLibraryBrowserProvider : RalbenorBaseViewModel
{
	private readonly GdtfLibraryStore gdtfLibraryStore;
	private readonly GdtfImportService gdtfImportService;
	private readonly IFixturesViewModel fixturesViewModel;

	// Browser display mode: Manufacturers -> Fixtures -> Modes
	private enum FixtureBrowserMode
	{
		Manufacturers = 0,
		Fixtures = 1,
		Modes = 2
	}

	/// <summary>
	/// Shared state that decides which nodes GetSourceNodes builds, which switch buttons are
	/// enabled and which filter slot is saved or restored.
	/// </summary>
	private FixtureBrowserMode currentMode = FixtureBrowserMode.Manufacturers;

	[Reactive]
	public partial IFixtureBrowserViewModel? FixtureBrowser { get; set; }

	[Reactive]
	public partial string NameFilter { get; set; } = string.Empty;

	[Reactive]
	public partial Node? SelectedNode { get; set; }

	[Reactive]
	public partial bool IsSwitchDisplayModeLeftEnabled { get; set; }

	[Reactive]
	public partial bool IsSwitchDisplayModeRightEnabled { get; set; }

	private readonly ICommand switchDisplayModeLeftCommand;
	private readonly ICommand switchDisplayModeRightCommand;
	private readonly ICommand importGdtfCommand;

	/// <summary>
	/// Context for the deeper levels: the manufacturer selects the Fixtures list and the entry
	/// selects the Modes list. Stepping back clears whatever belongs to levels below the target.
	/// </summary>
	private string selectedManufacturer = string.Empty;
	private GdtfFixtureEntry? selectedFixtureEntry;

	/// <summary>
	/// Per-level filter memory. ResetFilterForCurrentMode writes these from NameFilter, and
	/// UpdateFixtureBrowser reads them back.
	/// </summary>
	private string manufacturerFilter = string.Empty;
	private string fixtureFilter = string.Empty;
	private string modeFilter = string.Empty;

	/// <summary>
	/// Keyed by the enum's int value. A missing translation shows the raw key, because
	/// FindLocalizedStringOrReturnTheKey falls back to it.
	/// </summary>
	private static readonly Dictionary<int, (string Key, string WatermarkKey, string TooltipKey)> DisplayModeStrings = new()
	{
		{ (int)FixtureBrowserMode.Manufacturers, ("FixtureBrowserMode_Manufacturers", "ManufacturerSearchTextBoxWatermark", "ManufacturerSearchTextBoxToolTip") },
		{ (int)FixtureBrowserMode.Fixtures, ("FixtureBrowserMode_Fixtures", "FixtureSearchTextBoxWatermark", "FixtureSearchTextBoxToolTip") },
		{ (int)FixtureBrowserMode.Modes, ("FixtureBrowserMode_Modes", "ModeSearchTextBoxWatermark", "ModeSearchTextBoxToolTip") },
	};

	public GdtfLibraryBrowserProvider(ViewModelServices services, IFixturesViewModel fixturesViewModel) : base(services)
	{
		this.fixturesViewModel = fixturesViewModel;
		this.gdtfLibraryStore = services.GdtfLibraryStore;
		this.gdtfImportService = new GdtfImportService(gdtfLibraryStore);

		switchDisplayModeLeftCommand = BuildReactiveCommand(ExecuteSwitchDisplayModeLeft);
		switchDisplayModeRightCommand = BuildReactiveCommand(ExecuteSwitchDisplayModeRight);
		importGdtfCommand = BuildReactiveCommand(ImportGdtf);

		// The subscriptions are set up before the first build, and the null SelectedNode written
		// by that build is ignored by the handler.
		SubscribeToSelectedNodeChanges();
		// The returned task is discarded, but UpdateFixtureBrowser does all its work
		// synchronously, so FixtureBrowser is already set when the constructor returns.
		_ = UpdateFixtureBrowser(CancellationToken.None);
	}

	public ICommand SwitchDisplayModeLeft => switchDisplayModeLeftCommand;
	public ICommand SwitchDisplayModeRight => switchDisplayModeRightCommand;
	public ICommand ImportGdtfCommand => importGdtfCommand;
	public ICommand SetFavouriteCommand => fixturesViewModel.SetFavouriteCommand;
	public ISelectionManager SelectionManager => Services.LedMappingSelectionAdapter.SelectionManager;

	private void SubscribeToSelectedNodeChanges()
	{
		this.WhenAnyValue(v => v.SelectedNode)
			.Subscribe(node => {
				// UpdateFixtureBrowser writes null after each rebuild. Ignoring it stops a rebuild
				// from triggering another level change.
				if (node is null)
				{
					return;
				}

				var list = FixtureBrowser?.SourceNodes;
				// Takes a snapshot with ToList and clears every highlight, so only the clicked
				// node ends up selected.
				list?.ToList().ForEach(n => n.IsSelected = false);

				// Must run while currentMode is still the level being left, so the typed filter
				// goes into that level's slot.
				ResetFilterForCurrentMode();

				var previousMode = currentMode;
				switch (currentMode)
				{
					case FixtureBrowserMode.Manufacturers:
						selectedManufacturer = node.Name;
						currentMode = FixtureBrowserMode.Fixtures;
						break;
					case FixtureBrowserMode.Fixtures:
						selectedFixtureEntry = node.Value as GdtfFixtureEntry;
						currentMode = FixtureBrowserMode.Modes;
						break;
					// Modes is the deepest level, so choosing a mode only highlights it and causes
					// no rebuild.
					case FixtureBrowserMode.Modes:
						break;
				}

				node.IsSelected = true;

				if (previousMode != currentMode)
				{
					_ = UpdateFixtureBrowser(CancellationToken.None);
				}
			})
			.DisposeWith(Disposables);

		// Waits for a 150 ms pause in typing, then filters on the UI scheduler. The filter is also
		// applied directly during a rebuild, so a new browser starts filtered without waiting for
		// this.
		this.WhenAnyValue(v => v.NameFilter)
			.Throttle(TimeSpan.FromMilliseconds(150))
			.ObserveOn(RxApp.MainThreadScheduler)
			.Subscribe(query => FixtureBrowser?.ApplyFilter(query))
			.DisposeWith(Disposables);
	}

	private Task UpdateFixtureBrowser(CancellationToken ct)
	{
		// Clears the filter first, then each case below sets it to the saved filter of the level
		// being shown.
		NameFilter = string.Empty;

		switch (currentMode)
		{
			case FixtureBrowserMode.Manufacturers:
				IsSwitchDisplayModeLeftEnabled = false;
				IsSwitchDisplayModeRightEnabled = true;
				NameFilter = manufacturerFilter;
				break;
			case FixtureBrowserMode.Fixtures:
				IsSwitchDisplayModeLeftEnabled = true;
				// At the Fixtures level, moving right is only allowed while a fixture entry is
				// still held.
				IsSwitchDisplayModeRightEnabled = selectedFixtureEntry is not null;
				NameFilter = fixtureFilter;
				break;
			case FixtureBrowserMode.Modes:
				IsSwitchDisplayModeLeftEnabled = true;
				IsSwitchDisplayModeRightEnabled = false;
				NameFilter = modeFilter;
				break;
		}

		// Clearing the selection lets a node with the same value on the new level raise a change
		// when it is chosen.
		SelectedNode = null;

		IEnumerable<Node> sources = GetSourceNodes();

		var texts = DisplayModeStrings[(int)currentMode];

		var fixtureBrowser = new FixtureBrowserViewModel(
			Localization.FindLocalizedStringOrReturnTheKey(texts.Key),
			Localization.FindLocalizedStringOrReturnTheKey(texts.WatermarkKey),
			Localization.FindLocalizedStringOrReturnTheKey(texts.TooltipKey),
			sources);

		// The filter is applied before the browser is published, so the view never shows an
		// unfiltered list.
		fixtureBrowser.ApplyFilter(NameFilter);

		FixtureBrowser = fixtureBrowser;

		return Task.CompletedTask;
	}

	private IEnumerable<Node> GetSourceNodes()
	{
		var all = gdtfLibraryStore.GetAll();

		switch (currentMode)
		{
			case FixtureBrowserMode.Manufacturers:
				// Grouping and sorting ignore case, so "Acme" and "ACME" merge into one node named
				// after the first spelling seen. The Id comes from string.GetHashCode, which is
				// randomized per process in .NET Core, so it is not stable between runs.
				return all
					.GroupBy(e => e.Manufacturer, StringComparer.OrdinalIgnoreCase)
					.OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
					.Select(g => new Node(g.Key) {
						Id = g.Key.GetHashCode(),
						Name = g.Key,
						Tooltip = string.Format(Localization.FindLocalizedStringOrReturnTheKey("GdtfManufacturerFixtureCount"), g.Count()),
					})
					.ToArray();

			case FixtureBrowserMode.Fixtures:
				return all
					.Where(e => e.Manufacturer.Equals(selectedManufacturer, StringComparison.OrdinalIgnoreCase))
					.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
					.Select(entry => new Node(entry) {
						Id = entry.FixtureTypeId.GetHashCode(),
						Name = entry.Name,
						Tooltip = string.Format(Localization.FindLocalizedStringOrReturnTheKey("CustomFixturesModeCount"), entry.Modes.Count),
						DeleteCommand = ReactiveCommand.CreateFromTask(async () => {
							// The store is persisted with ConfigureAwait(false), so the rebuild is
							// marshalled back to the UI thread before it touches bound properties.
							gdtfLibraryStore.Remove(entry.FixtureTypeId);
							await gdtfLibraryStore.PersistAsync().ConfigureAwait(false);
							await Dispatcher.UIThread.InvokeAsync(() => _ = UpdateFixtureBrowser(CancellationToken.None));
						}),
					})
					.ToArray();

			case FixtureBrowserMode.Modes:
				// Guards the case where the Modes level is reached without a fixture entry; it
				// shows an empty list.
				if (selectedFixtureEntry is null)
				{
					return [];
				}

				var gdtfFixture = selectedFixtureEntry;
				return gdtfFixture.Modes
					.OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
					.Select(mode => {
						// The same value serves as the node Id and as the presenter cache key,
						// which links a mode node to its cached presenter.
						var modeId = HashCode.Combine(gdtfFixture.FixtureTypeId, mode.Name);

						// Check if already favourited
						var isFav = fixturesViewModel.Favourites.Any(f =>
							f.DatabaseId == gdtfFixture.FixtureTypeId &&
							string.Equals(f.Mode, mode.Name, StringComparison.Ordinal));

						var node = new Node((gdtfFixture, mode)) {
							Id = modeId,
							Name = $"{mode.Name} ({mode.ChannelCount}ch)",
							Tooltip = $"{gdtfFixture.Manufacturer} - {gdtfFixture.Name} - {mode.Name}",
							CanBeFavourite = true,
							IsFavourite = isFav,
						};

						// Pre-create presenter and inject into cache
						var channels = mode.Channels.Select((e, i) => CreateChannelRecord(e, i)).ToImmutableArray();
						// Each channel's Offset is its position in the mode's channel list.
						// Universe and StartChannel stay 0 because this record is not yet patched.
						var record = new FixtureRecord {
							Id = Guid.NewGuid(),
							Name = gdtfFixture.Name,
							DatabaseId = gdtfFixture.FixtureTypeId,
							Manufacturer = gdtfFixture.Manufacturer,
							Mode = mode.Name,
							Universe = 0,
							StartChannel = 0,
							ChannelCount = (ushort)mode.ChannelCount,
							Channels = channels,
							Source = FixtureSource.Gdtf,
						};

						// A presenter is built and cached for every mode each time the Modes level
						// is rebuilt.
						var presenter = new FixturePresenter(record, Services.RalbenorDataConverter, null, null, Localization);
						FixturesViewModel.SetFixtureInCache(modeId, presenter);

						return node;
					})
					.ToArray();

			default:
				return [];
		}
	}

	private async Task ImportGdtf(CancellationToken ct)
	{
		try {
			var title = Localization.FindLocalizedStringOrReturnTheKey("GdtfImportDialogTitle");
			// ConfigureAwait(true) keeps the import loop and the state resets below on the calling
			// UI context.
			var files = await Services.DialogManager.ShowBrowseFilesDialogAsync(title, ["gdtf"], ct).ConfigureAwait(true);

			if (files.Count > 0)
			{
				var count = 0;
				foreach (var f in files)
				{
					// Only non-null results are counted; for example, three files with one failed
					// import log "2/3".
					var entry = gdtfImportService.Import(f);
					if (entry is not null)
					{
						count++;
						Serilog.Log.Information("Imported GDTF: {Name} ({Manufacturer})", entry.Name, entry.Manufacturer);
					}
				}
				Serilog.Log.Information("GDTF import complete: {Imported}/{Total} files", count, files.Count);

				// Always reset to root when new data appears
				currentMode = FixtureBrowserMode.Manufacturers;
				selectedManufacturer = string.Empty;
				selectedFixtureEntry = null;

				// Because of the earlier ConfigureAwait(true), this call still runs on the UI
				// context.
				await UpdateFixtureBrowser(ct).ConfigureAwait(false);
			}
		} catch (Exception ex) {
			// Any failure is logged and swallowed, including one thrown by the dialog or by the
			// import service.
			Serilog.Log.Error(ex, "Failed to import GDTF files");
		}
	}

	/// <summary>
	/// Saves NameFilter into the current level's slot and clears the slots of deeper levels. For
	/// example, leaving Manufacturers with "ac" stores "ac" there and empties the fixture and mode
	/// filters.
	/// </summary>
	private void ResetFilterForCurrentMode()
	{
		switch (currentMode)
		{
			case FixtureBrowserMode.Manufacturers:
				manufacturerFilter = NameFilter;
				fixtureFilter = string.Empty;
				modeFilter = string.Empty;
				break;
			case FixtureBrowserMode.Fixtures:
				fixtureFilter = NameFilter;
				modeFilter = string.Empty;
				break;
			case FixtureBrowserMode.Modes:
				modeFilter = NameFilter;
				break;
		}
	}

	private Task ExecuteSwitchDisplayModeLeft(CancellationToken cancellationToken)
	{
		// Uses enum arithmetic and clamps at Manufacturers.
		var nextMode = currentMode - 1;
		if (nextMode < FixtureBrowserMode.Manufacturers)
		{
			nextMode = FixtureBrowserMode.Manufacturers;
		}

		return SwitchChildViewModel(nextMode, cancellationToken);
	}

	private Task ExecuteSwitchDisplayModeRight(CancellationToken cancellationToken)
	{
		// Clamps at Modes, so the step can never go past the last level.
		var nextMode = currentMode + 1;
		if (nextMode > FixtureBrowserMode.Modes)
		{
			nextMode = FixtureBrowserMode.Modes;
		}

		return SwitchChildViewModel(nextMode, cancellationToken);
	}

	private Task SwitchChildViewModel(FixtureBrowserMode nextMode, CancellationToken cancellationToken)
	{
		// Runs before currentMode changes, so the filter of the level being left is the one saved.
		ResetFilterForCurrentMode();

		currentMode = nextMode;

		// Switching to Manufacturers clears both selections, switching to Fixtures clears only the
		// fixture entry, and switching to Modes keeps both.
		if (currentMode <= FixtureBrowserMode.Manufacturers)
		{
			selectedManufacturer = string.Empty;
			selectedFixtureEntry = null;
		} else if (currentMode <= FixtureBrowserMode.Fixtures)
		{
			selectedFixtureEntry = null;
		}

		return UpdateFixtureBrowser(cancellationToken);
	}

	/// <summary>
	/// Builds one channel of a mode. Slot indices become 1-based ids; for example, slot 0 becomes
	/// AttribId 1. A fine 16-bit channel uses its type's fine variant if one exists, otherwise the
	/// type itself. Every value range is fixed at 0 to 255.
	/// </summary>
	private static ChannelRecord CreateChannelRecord(GdtfChannelDefinition e, int i)
	{
		IReadOnlyList<ChannelPreset> presets = IsVirtualChannel(e.ChannelType)
			? Array.Empty<ChannelPreset>()
			: e.Presets;

		return new ChannelRecord(
			Id: Guid.NewGuid(),
			Offset: (ushort)i,
			Metadata: new LedChannelMetadata {
				Name = e.Name,
				Function = e.Is16BitFine ? (e.ChannelType.FineVariant() ?? e.ChannelType) : e.ChannelType,
				DefaultValue = e.DefaultValue,
			},
			MappingName: e.Name,
			EnrichedMetadata: new ChannelMetadata {
				Name = e.Name,
				ChannelType = e.ChannelType,
				DefaultValue = e.DefaultValue,
				Is16BitCoarse = e.Is16BitCoarse,
				Is16BitFine = e.Is16BitFine,
				AttribId = e.DmxSlotIndex + 1,
				PairedChannelId = e.PairedSlotIndex.HasValue ? e.PairedSlotIndex.Value + 1 : null,
				Presets = presets,
			},
			Minimum: 0,
			Maximum: 255,
			LowerBound: 0,
			UpperBound: 255
		);
	}

	/// <summary>
	/// Returns true for channel types whose presets are not offered in the browser.
	/// </summary>
	private static bool IsVirtualChannel(ChannelType ct) => ct switch {
		ChannelType.Intensity or
		ChannelType.Level or
		ChannelType.ColorIntensity or
		ChannelType.Brightness or
		ChannelType.Rotation or
		ChannelType.Index or
		ChannelType.IndexRotate or
		ChannelType.Zoom or
		ChannelType.ZoomSpeed or
		ChannelType.GoboPos or
		ChannelType.GoboPosRotate or
		ChannelType.GoboPosShake or
		ChannelType.ColorRGB_Red or
		ChannelType.ColorRGB_Green or
		ChannelType.ColorRGB_Blue or
		ChannelType.ColorsAdd_R or
		ChannelType.ColorsAdd_G or
		ChannelType.ColorsAdd_B or
		ChannelType.ColorsAdd_C or
		ChannelType.ColorsAdd_M or
		ChannelType.ColorsAdd_Y or
		ChannelType.ColorsDirect_CTO or
		ChannelType.ColorsDirect_CTB or
		ChannelType.ColorsDirect_Tint or
		ChannelType.ColorSaturation or
		ChannelType.Pan or ChannelType.Tilt or
		ChannelType.CalibrationLED => true,
		_ => false,
	};
}
