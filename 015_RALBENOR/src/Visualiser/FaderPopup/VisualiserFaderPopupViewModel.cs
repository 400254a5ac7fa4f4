using System.Collections.Immutable;
using System.Reactive;
using System.Reactive.Disposables;
using RALBENOR.Data.Services;
using RALBENOR.Services;
using RALBENOR.ViewModels.Show;
using ReactiveUI;

namespace RALBENOR.Visualiser.FaderPopup;

/// <summary>
/// Behind the visualiser's fader popover: which fixture(s) are zoomed now, what the card shows, and the
/// gestures over it.
/// </summary>
/// <remarks>
/// It owns one thing — <b>which fixtures are zoomed</b> — and derives everything else from that, resolving the
/// ids through <see cref="IFixturePresenterCache"/> and keeping only patched fixtures. The popover follows the
/// selection only while the Visualiser window is shown and mapping is on; closing the window dismisses the card.
/// </remarks>
public sealed partial class VisualiserFaderPopupViewModel : ReactiveObject, IShowSessionParticipant, IDisposable
{
    private readonly IFixturePresenterCache presenters;
    private readonly IVisibleFaderTracker tracker;
    private readonly IDisposable registration;
    private readonly IDisposable window;
    private readonly IDisposable mapping;
    private readonly IVisualiserPicks visualiserPicks;

    /// <summary>The Visualiser window is shown.</summary>
    private bool visualisingIsOpen;

    /// <summary>Mapping is on.</summary>
    private bool mappingIsOn;

    /// <summary>The user closed the card while following; set until the next session.</summary>
    private bool closeSpent;

    /// <summary>The card was opened explicitly (or was already open when following began), so ordinary picks don't move it.</summary>
    private bool pinnedOpen;

    /// <summary>Pins <see cref="tracker"/> to the faders the popover shows; see <see cref="Retrack"/>.</summary>
    private IDisposable? trackedPins;

    /// <summary>The zoomed fixture ids, in the order they were given (primary first), duplicates removed.</summary>
    private ImmutableArray<Guid> zoomedFixtures = [];

    /// <summary>The DMX addresses currently pinned, in the order the displayed faders list them.</summary>
    private ImmutableArray<int> pinnedLevels = [];

    public VisualiserFaderPopupViewModel(
        IShowSessionHost shows,
        IFixturePresenterCache presenters,
        IVisibleFaderTracker tracker,
        IObservable<bool> visualiserShown,
        IObservable<bool> mappingOn,
        IVisualiserPicks picks)
    {
        // The handlers subscribed below use these fields, and an observable may call back during
        // Subscribe, so they must be set before any subscription.
        this.presenters = presenters ?? throw new ArgumentNullException(nameof(presenters));
        this.tracker = tracker ?? throw new ArgumentNullException(nameof(tracker));
        visualiserPicks = picks ?? throw new ArgumentNullException(nameof(picks));

        OpenCommand = ReactiveCommand.Create<IReadOnlyList<Guid>>(Open);
        CloseCommand = ReactiveCommand.Create(Close);

        presenters.Changed += OnPresentersChanged;
        window = visualiserShown.Subscribe(OnVisualiserShownChanged);
        mapping = mappingOn.Subscribe(OnMappingOnChanged);
        visualiserPicks.Picked += OnPicked;
        // Registration comes last, so that a session attached straight away finds every handler
        // already wired.
        registration = shows.Register(this);
    }

    public ShowSessionPhase Phase => ShowSessionPhase.Background;

    /// <summary>The primary zoomed fixture, or null while nothing is zoomed.</summary>
    public Guid? FixtureId => zoomedFixtures.IsEmpty ? null : zoomedFixtures[0];

    /// <summary>Every patched fixture for the zoomed ids, in order (primary first) — one for a lone fixture, each member's for a gang.</summary>
    public IReadOnlyList<FixturePresenter> Fixtures => Resolve(zoomedFixtures);

    /// <summary>The first displayed fixture, or null while there's nothing to show.</summary>
    public FixturePresenter? Fixture => Fixtures.FirstOrDefault();

    /// <summary>The card has a fixture to show.</summary>
    public bool IsOpen => Fixture is not null;

    /// <summary>Following the selection — the Visualiser window is shown and mapping is on.</summary>
    public bool IsFollowing => visualisingIsOpen && mappingIsOn;

    /// <summary>The pick hint shows while following, before the user has closed the card, and while nothing is open.</summary>
    public bool ShowsPickHint => IsFollowing && !closeSpent && !IsOpen;

    /// <summary>Mounted while there's something to draw — the zoomed fixture's faders, or the pick hint.</summary>
    public bool IsCardShown => IsOpen || ShowsPickHint;

    /// <summary>Exactly one fixture is shown.</summary>
    public bool ShowsOnePanel => Fixtures.Count == 1;

    /// <summary>Opens the card on the given fixture ids; see <see cref="Open(IReadOnlyList{Guid})"/>.</summary>
    public ReactiveCommand<IReadOnlyList<Guid>, Unit> OpenCommand { get; }

    /// <summary>Closes the card.</summary>
    public ReactiveCommand<Unit, Unit> CloseCommand { get; }

    /// <summary>Zoom to one fixture.</summary>
    public void Open(Guid fixtureId) => Open([fixtureId]);

    /// <param name="fixtureIds">The fixtures to show, in order (primary first); duplicates collapse, unknown or unpatched ones drop.</param>
    public void Open(IReadOnlyList<Guid> fixtureIds)
    {
        // Pins only when the open actually took effect; a refused open leaves any earlier pin as
        // it was.
        if (OpenResolved(fixtureIds))
            pinnedOpen = true;
    }

    /// <summary>
    /// Opens on the given ids. Returns false — doing nothing — while the Visualiser window is closed, or when
    /// none of the ids resolves to a patched fixture.
    /// </summary>
    private bool OpenResolved(IReadOnlyList<Guid> fixtureIds)
    {
        System.ArgumentNullException.ThrowIfNull(fixtureIds);

        // Distinct keeps the first occurrence of each id, so the primary stays at index 0. The
        // unresolved ids are kept here; Resolve filters them on every read, so a fixture that is
        // patched later appears without reopening.
        ImmutableArray<Guid> resolved = [.. fixtureIds.Distinct()];
        // With the window closed, or no id patched, the state is untouched, which includes leaving
        // the current zoom and pins in place.
        if (!visualisingIsOpen || Resolve(resolved).Count == 0) return false;

        zoomedFixtures = resolved;
        // Cleared here so that selection-following opens are not pinned; only the public Open sets
        // pinnedOpen afterwards.
        pinnedOpen = false;
        Retrack();
        RaiseState();
        return true;
    }

    /// <summary>Closes the card; while following, the close sticks until the next session.</summary>
    public void Close()
    {
        if (IsFollowing) closeSpent = true;
        DismissCore();
    }

    /// <summary>The common tail of every close: drops the zoomed fixtures and their pins.</summary>
    private void DismissCore()
    {
        pinnedOpen = false;
        // The pins exist only while something is zoomed, so there is nothing to release otherwise.
        // RaiseState still runs, because closeSpent or the following state may have changed.
        if (!zoomedFixtures.IsEmpty)
        {
            zoomedFixtures = [];
            UnpinTrack();
        }

        RaiseState();
    }

    /// <summary>A new session resets the sticky close and dismisses the card.</summary>
    public void Attach(ShowSession session, CompositeDisposable sessionLifetime)
    {
        // A new session is the only place the sticky close is cleared, apart from following
        // restarting over an open card.
        closeSpent = false;
        DismissCore();
    }

    public void Dispose()
    {
        // The pins are released while the tracker is still held, before the event hooks and
        // subscriptions are dropped.
        DismissCore();
        presenters.Changed -= OnPresentersChanged;
        visualiserPicks.Picked -= OnPicked;
        mapping.Dispose();
        window.Dispose();
        registration.Dispose();
    }

    private void OnVisualiserShownChanged(bool shown)
    {
        // Following is read before the flag changes, so only the off-to-on edge starts following.
        bool was = IsFollowing;
        visualisingIsOpen = shown;
        if (!shown)
        {
            // Closing the window dismisses the card but keeps closeSpent, so a user's close still
            // holds when the window reopens within the same session.
            DismissCore();
            return;
        }

        if (IsFollowing && !was)
            OnFollowingStarted();
    }

    private void OnMappingOnChanged(bool on)
    {
        // Same edge detection as for the window.
        bool was = IsFollowing;
        mappingIsOn = on;
        if (IsFollowing && !was)
        {
            OnFollowingStarted();
            return;
        }

        // Covers mapping turning off or a repeated value. The card stays open, but IsFollowing and
        // ShowsPickHint must refresh.
        RaiseState();
    }

    /// <summary>
    /// A pick while following moves the card to the selection — unless the card was opened explicitly or closed
    /// by the user, in which case only a <see cref="VisualiserPick.Click"/> does.
    /// </summary>
    private void OnPicked(VisualiserPick pick)
    {
        // && binds tighter than ||, so this returns when not following, or when the card is pinned
        // or closed by the user and the pick is not a Click. A Click while following always moves
        // the card, even after a close.
        if (!IsFollowing || (pinnedOpen || closeSpent) && pick != VisualiserPick.Click)
            return;

        FollowSelection();
    }

    /// <summary>Moves the card to the last picked pieces; when none of them is a patched fixture the card stays as it was.</summary>
    private void FollowSelection()
    {
        if (!OpenResolved(visualiserPicks.LastClickedPiece))
            RaiseState();
    }

    /// <summary>Following just began: a card already open stays where it is; otherwise it follows the selection.</summary>
    private void OnFollowingStarted()
    {
        // A card that is already open becomes pinned, so picks no longer move it, and an earlier
        // close stops suppressing the hint.
        if (IsOpen)
        {
            pinnedOpen = true;
            closeSpent = false;
            RaiseState();
            return;
        }

        FollowSelection();
    }

    private void OnPresentersChanged()
    {
        if (zoomedFixtures.IsEmpty)
            return;

        // None of the zoomed ids resolves to a patched fixture any more, so the card closes and
        // its pins are released.
        if (Fixture is null)
        {
            DismissCore();
            return;
        }

        // The displayed faders, and so their addresses, may have changed even though the zoomed
        // ids did not. FixtureId and IsOpen stay the same, so only the list-derived properties are
        // raised.
        Retrack();
        this.RaisePropertyChanged(nameof(Fixture));
        this.RaisePropertyChanged(nameof(Fixtures));
        this.RaisePropertyChanged(nameof(ShowsOnePanel));
    }

    /// <summary>Zoomed ids → the patched presenters the card shows; unknown and unpatched ids drop silently.</summary>
    private List<FixturePresenter> Resolve(ImmutableArray<Guid> ids)
    {
        var resolved = new List<FixturePresenter>(ids.Length);
        foreach (Guid id in ids)
            if (presenters.Presenters.TryGetValue(id, out FixturePresenter? view) && view.IsPatched)
                resolved.Add(view);
        return resolved;
    }

    /// <summary>
    /// Pins <see cref="tracker"/> to the DMX addresses of every displayed fader. Skips the re-pin when the
    /// address list didn't change.
    /// </summary>
    private void Retrack()
    {
        // Addresses are flattened per fixture in display order. For example, faders at 1 and 2
        // plus a second fixture at 10 give [1, 2, 10].
        ImmutableArray<int> tracked = System.Collections.Immutable.ImmutableArray.ToImmutableArray(
            Fixtures.SelectMany(fixture => fixture.DisplayFaders).Select(row => row.DmxAddress));
        // The comparison is by order as well as content, so the same addresses in a new order
        // re-pin. While nothing is pinned, the first call always pins, even an empty list.
        if (trackedPins is not null && tracked.SequenceEqual(pinnedLevels)) return;

        // The new pin is taken before the old one is released, so addresses in both lists stay
        // tracked throughout instead of dropping out for a moment.
        IDisposable? old = trackedPins; // disposed after the new pin is in place
        trackedPins = tracker.Pin(tracked);
        pinnedLevels = tracked;
        old?.Dispose();
    }

    /// <summary>Releases the pins at close.</summary>
    private void UnpinTrack()
    {
        trackedPins?.Dispose();
        trackedPins = null;
        pinnedLevels = [];
    }

    /// <summary>Raises every derived property the card binds to.</summary>
    private void RaiseState()
    {
        this.RaisePropertyChanged(nameof(FixtureId));
        this.RaisePropertyChanged(nameof(Fixture));
        this.RaisePropertyChanged(nameof(Fixtures));
        this.RaisePropertyChanged(nameof(IsOpen));
        this.RaisePropertyChanged(nameof(ShowsOnePanel));
        this.RaisePropertyChanged(nameof(IsFollowing));
        this.RaisePropertyChanged(nameof(ShowsPickHint));
        this.RaisePropertyChanged(nameof(IsCardShown));
    }
}
