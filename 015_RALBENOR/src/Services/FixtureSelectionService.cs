using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Services;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Services;

/// <summary>
/// Session-scoped fixture selection: click/ctrl/shift gestures, the Tab
/// piece-stepping cycle, and the anchor the range starts from — shared
/// by the canvas, the list panel and the fixture page so they all act on
/// the same set. Entering a session clears the anchor and the cycle. The
/// ctrl-held marquee grows the applied set through <see cref="BoxSelect"/>.
/// </summary>
public sealed class FixtureSelectionService : IFixtureSelection, IShowSessionParticipant
{
    private readonly IFixturePresenterCache _cache;

    // The cycle state: the fixture set being stepped (one piece of it is
    // applied at a time), the ordered pieces Tab walks, and the current
    // piece index — -1 before the first step.
    private List<System.Guid> _stepSet = new();
    private List<IReadOnlyList<System.Guid>> _stepPieces = new();
    private int _stepIndex = -1;

    // True while the service itself writes the selection (applying a
    // piece); those writes are part of the step, not membership changes.
    private bool _applyingStep;

    public FixtureSelectionService(IFixturePresenterCache cache)
    {
        _cache = cache;
        // The subscription lets a selection change from any other source (list, canvas, box) close
        // an open cycle.
        _cache.SelectionChanged += OnSelectionChanged;
    }

    public IReadOnlyList<System.Guid> StepSet => _stepSet;

    /// <summary>
    /// The piece-stepping cycle. The first step carves the applied set
    /// into pieces and selects the first; every later step selects the
    /// next (or previous), wrapping — so the pieces step, they never
    /// chain into a growing selection. Any membership change abandons the
    /// carving: the next step starts over from the whole current
    /// selection. <paramref name="pieceOf"/> gives a fixture's canvas piece.
    /// </summary>
    public void Step(int direction, System.Func<System.Guid, IReadOnlyList<System.Guid>> pieceOf)
    {
        System.ArgumentNullException.ThrowIfNull(pieceOf);
        if (direction == 0) return;

        // An empty step set marks a closed cycle; the constructor, ResetStep and Attach all leave
        // it empty.
        if (_stepSet.Count == 0)
        {
            // Fresh cycle from the applied selection.
            var set = _cache.SelectedFixtureIds.Where(_cache.Presenters.ContainsKey).ToList();
            var pieces = Partitioned(set, pieceOf);
            // A single piece, or an empty selection, leaves nothing to step between; the cycle
            // stays closed and the selection untouched.
            if (pieces.Count < 2) return;
            _stepSet = set;
            _stepPieces = pieces;
            _stepIndex = direction > 0 ? 0 : pieces.Count - 1;
        }
        else
        {
            // Steps by one piece whatever the magnitude of direction; adding the count before the
            // second modulo keeps a backward step from index 0 non-negative, e.g. (0 - 1) % 3 + 3
            // = 2.
            _stepIndex = ((_stepIndex + System.Math.Sign(direction)) % _stepPieces.Count + _stepPieces.Count) % _stepPieces.Count;
        }

        var piece = _stepPieces[_stepIndex];
        // The write to the cache raises SelectionChanged synchronously inside this call; without
        // the flag OnSelectionChanged would read the step's own write as a membership change and
        // abandon the cycle at once.
        _applyingStep = true;
        try { ApplyStepSelection(piece); }
        finally { _applyingStep = false; }
        // The first id of the applied piece becomes the anchor, so a shift+click after stepping
        // ranges from that piece.
        Anchor = piece[0];
        Picked?.Invoke();
    }

    /// <summary>
    /// Re-select the whole stepped set (the fixtures of it that still
    /// exist) and close the cycle. False when no cycle is open.
    /// </summary>
    public bool ReturnToStepSet()
    {
        if (_stepSet.Count == 0) return false;
        var set = _stepSet.Where(_cache.Presenters.ContainsKey).ToList();
        // The cycle is cleared before the re-select, so the selection change it raises finds no
        // open cycle and there is nothing for the handler to abandon.
        ResetStep();
        ApplyStepSelection(set);
        Picked?.Invoke();
        return true;
    }

    /// <summary>
    /// Carve the set into pieces: walk it in order and collect, for each
    /// fixture not yet taken, the members of its piece. A fixture whose
    /// piece holds no member forms a piece of its own.
    /// </summary>
    private static List<IReadOnlyList<System.Guid>> Partitioned(IReadOnlyList<System.Guid> inTargetOrder,
        System.Func<System.Guid, IReadOnlyList<System.Guid>> pieceOf)
    {
        var members = inTargetOrder.ToHashSet();
        var taken = new HashSet<System.Guid>();
        var pieces = new List<IReadOnlyList<System.Guid>>();
        foreach (var id in inTargetOrder)
        {
            // Add fails for an id already taken, either through an earlier piece or as a duplicate
            // in the input, so each fixture lands in exactly one piece.
            if (!taken.Add(id)) continue;
            // Only members of the set count, in the order pieceOf returns them; a fixture the
            // piece shares with the set is taken here and skipped when the walk reaches it.
            var piece = pieceOf(id).Where(members.Contains).ToList();
            if (piece.Count == 0) piece.Add(id);
            taken.UnionWith(piece);
            pieces.Add(piece);
        }
        return pieces;
    }

    /// <summary>A selection change not made by a step abandons the cycle.</summary>
    private void OnSelectionChanged(FixtureSelectionChangedEventArgs args)
    {
        if (_applyingStep) return;
        if (_stepSet.Count > 0) ResetStep();
    }

    private void ApplyStepSelection(IReadOnlyList<System.Guid> ids)
        => _cache.Select(ids, additive: false);

    private void ResetStep()
    {
        _stepSet = [];
        _stepPieces = [];
        _stepIndex = -1;
    }

    public System.Guid? Anchor { get; private set; }

    /// <summary>A fixture gesture happened (canvas or list) — takes focus off a layer.</summary>
    public event System.Action? Picked;

    /// <summary>
    /// One fixture gesture, relayed by the canvas; the range walks the
    /// address order.
    /// </summary>
    public void Click(System.Guid fixture, SelectGesture gesture)
        => Click(fixture, gesture, AddressOrder);

    /// <summary>
    /// One fixture gesture, with the order the range walks: the caller's
    /// page — the overload above passes the address order.
    /// </summary>
    public void Click(System.Guid fixture, SelectGesture gesture, IReadOnlyList<System.Guid> pageOrder)
    {
        switch (gesture)
        {
            case SelectGesture.Toggle:
                _cache.ToggleSelect(fixture);
                break;
            case SelectGesture.Range:
                var range = RangeTo(fixture, pageOrder);
                // A range is added to the current selection, not swapped in for it.
                if (range is not null) _cache.Select(range, additive: true);
                else PlainSelect(fixture);
                break;
            default:
                PlainSelect(fixture);
                break;
        }
        // A fixture without a presenter cannot anchor a range; the anchor is cleared rather than
        // left pointing at it.
        Anchor = _cache.Presenters.ContainsKey(fixture) ? fixture : null;
        Picked?.Invoke();
    }

    /// <summary>
    /// One gesture on a set of fixtures (a stage pick on an overlapping team): a plain pick
    /// replaces the selection with the set, a shift-pick adds it, a ctrl- or alt-pick deselects
    /// the set when all of it is selected and adds it otherwise. The first fixture with a
    /// presenter becomes the anchor.
    /// </summary>
    public void Click(IReadOnlyList<System.Guid> fixtures, SelectGesture gesture)
    {
        switch (gesture)
        {
            case SelectGesture.Toggle:
                var selected = _cache.SelectedFixtureIds;
                if (fixtures.All(selected.Contains))
                    foreach (var id in fixtures.Distinct()) _cache.ToggleSelect(id);
                else
                    _cache.Select(fixtures, additive: true);
                break;
            case SelectGesture.Range:
                _cache.Select(fixtures, additive: true);
                break;
            default:
                _cache.Select(fixtures, additive: false);
                break;
        }
        Anchor = fixtures.Where(_cache.Presenters.ContainsKey).Select(id => (System.Guid?)id).FirstOrDefault();
        Picked?.Invoke();
    }

    /// <summary>Grow the applied set by a box match (ctrl+drag marquee).</summary>
    public void BoxSelect(IReadOnlyList<System.Guid> fixtures)
    {
        _cache.Select(fixtures, additive: true);
        Picked?.Invoke();
    }

    /// <summary>Select every fixture on the page (ctrl+a), in the order the caller passes.</summary>
    public void SelectAll(IReadOnlyList<System.Guid> pageOrder)
    {
        _cache.Select(pageOrder, additive: false);
        Picked?.Invoke();
    }

    /// <summary>Empty-canvas click — drops the selection.</summary>
    public void ClickEmpty()
    {
        _cache.ClearSelection();
        Picked?.Invoke();
    }

    /// <summary>
    /// Plain click semantics: clicking the only selected fixture toggles
    /// it off (so a single fixture can be deselected without first
    /// ctrl-clicking it off) — otherwise it replaces a multi selection.
    /// </summary>
    private void PlainSelect(System.Guid fixture)
    {
        // Only a lone selected fixture is cleared; when it is one of several, the click narrows
        // the selection to it.
        if (_cache.Presenters.TryGetValue(fixture, out var p) && p.IsSelected
            && _cache.SelectedFixtureIds.Count == 1)
            _cache.ClearSelection();
        else
            _cache.Select(new[] { fixture }, additive: false);
    }

    /// <summary>
    /// The fixtures between the anchor and <paramref name="fixture"/> in
    /// the given order — the shift+click range. Null without an anchor, or
    /// when either is not in the order — the caller falls back to a plain
    /// select.
    /// </summary>
    private List<System.Guid>? RangeTo(System.Guid fixture, IReadOnlyList<System.Guid> pageOrder)
    {
        if (Anchor is not { } anchor) return null;
        var start = IndexOf(pageOrder, anchor);
        var end = IndexOf(pageOrder, fixture);
        if (start < 0 || end < 0) return null;
        var step = end >= start ? 1 : -1;
        var range = new List<System.Guid>(System.Math.Abs(end - start) + 1);
        // Walks inclusive of both ends in either direction, e.g. anchor at 5 and target at 2 gives
        // indices 5, 4, 3, 2 in that order.
        for (var i = start; i != end + step; i += step) range.Add(pageOrder[i]);
        return range;
    }

    private static int IndexOf(IReadOnlyList<System.Guid> order, System.Guid id)
    {
        for (var i = 0; i < order.Count; i++)
            if (order[i] == id) return i;
        return -1;
    }

    /// <summary>
    /// Every presenter in address order: by DMX address first (fixtures
    /// without one last), the instance id breaking ties so overlapping or
    /// unaddressed fixtures keep one stable order.
    /// </summary>
    public IReadOnlyList<System.Guid> AddressOrder
        => _cache.Presenters.Values
            .OrderBy(p => p.DmxAddress?.Start ?? int.MaxValue)
            .ThenBy(p => p.InstanceId)
            .Select(p => p.InstanceId)
            .ToList();

    // --- session binding -------------------------------------------------

    public ShowSessionPhase Phase => ShowSessionPhase.UiSelection;

    /// <summary>Bind to the entered session: no anchor and no open cycle.</summary>
    public void Attach(ShowSession session, CompositeDisposable sessionLifetime)
    {
        // A new session starts with no range anchor and no cycle carried over from the previous
        // one.
        Anchor = null;
        ResetStep();
    }
}
