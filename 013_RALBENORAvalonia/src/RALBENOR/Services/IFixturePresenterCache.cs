using System.Collections.Generic;
using RALBENOR.ViewModels.Show;
using RALBENOR.Data;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Services;

namespace RALBENOR.Services;

/// <summary>
/// The app's single LED mapping selection source: lazy FixturePresenters for rendering, plus
/// who and what is selected (groups, fixtures, and individual LEDs) for every LED mapping view.
/// </summary>
public interface IFixturePresenterCache : IShowSessionParticipant,
	ISelectionView, IFaderSelection, IDisposable
{
	/// <summary>The current presenters. Changes in step with <see cref="Version"/>.</summary>
	IReadOnlyDictionary<Guid, FixturePresenter> Presenters { get; }

	/// <summary>Every fader in the show. Changes in step with <see cref="Version"/>.</summary>
	IReadOnlyList<IFaderViewModel> AllFaders { get; }

	/// <summary>Number of presenters, without materializing the dictionary.</summary>
	int Count { get; }

	/// <summary>
	/// Incremented whenever the presenter set changes (projector mode on/off, projection
	/// matrix, show switch, project loaded). Consumers diff this instead of subscribing.
	/// </summary>
	long Version { get; }

	/// <summary>
	/// Atomic view of both <see cref="Presenters"/> and <see cref="AllFaders"/> for the current content.
	/// </summary>
	FixturePresenterSnapshot CurrentSnapshot { get; }

	/// <summary>
	/// Presenters for fixtures that have color, in presenter creation order.
	/// Changes in step with <see cref="Version"/>.
	/// </summary>
	IReadOnlyList<FixturePresenter> ColorFixtures { get; }

	/// <summary>
	/// Fixtures with LED mapping, sorted by their origin position ascending
	/// (the order the projection engine sends LED data in).
	/// Changes in step with <see cref="Version"/>.
	/// </summary>
	IReadOnlyList<FixturePresenter> LedMappedFixtures { get; }

	/// <summary>
	/// Raised after each selection change, whatever the method that caused it.
	/// </summary>
	event Action<FixtureSelectionChangedEventArgs>? SelectionChanged;

	/// <summary>
	/// additive adds to the current selection rather than replacing it.
	/// </summary>
	void Select(IReadOnlyList<Guid> fixtureIds, bool additive = false);
	void SelectPixels(IReadOnlyList<PixelRef> pixels, PixelSelectMode mode);
	void ToggleSelect(Guid fixtureId);
	/// <summary>
	/// Pixels come in reading order; start opens a new box, otherwise the box extends the current
	/// one.
	/// </summary>
	void BoxSelectPixels(IReadOnlyList<PixelRef> pixelsInReadingOrder, bool start);

	/// <summary>
	/// Fixtures and faders are tracked as separate selections.
	/// </summary>
	IReadOnlyList<FixturePresenter> SelectedFixtures { get; }
	IReadOnlySet<Guid> SelectedFaderIds { get; }

	bool IsFaderSelected(Guid faderId);
	void SelectFaders(IReadOnlyList<Guid> faderIds, bool additive);
	void ToggleFader(Guid faderId);
	void DeselectFaders(IReadOnlyList<Guid> faderIds);

	void SelectGroup(Guid groupId);
	void DeselectGroup(Guid groupId);
	/// <summary>
	/// Clears every other selection, then selects this group.
	/// </summary>
	void SelectOnlyGroup(Guid groupId);
	void ClearSelection();
	/// <summary>
	/// True only when every member of the group is selected.
	/// </summary>
	bool IsGroupFullySelected(Guid groupId);

	/// <summary>
	/// Takes a copy of the selection, so later changes do not touch it.
	/// </summary>
	ShowSelection CaptureSelection();

	/// <summary>
	/// Presenters are created lazily; this forces them to be created now.
	/// </summary>
	void MaterializePresenters();

	/// <summary>
	/// Raised when the presenter set changes, alongside a Version increment.
	/// </summary>
	event Action? Changed;
}
