namespace RALBENOR.Services;

/// <summary>
/// Single owner of the LED-mapping fixture selection. The stage, table, and title bar render from it;
/// no picker holds a private selection.
/// </summary>
public interface IFixtureSelection
{
    /// <summary>
    /// The anchor of the last shift-range pick, the second end of the next shift-range.
    /// Unset until the first pick of a session.
    /// </summary>
    Guid? Anchor { get; }

    /// <summary>
    /// Fires on every pick, shift-range included, even one that resolves to nothing.
    /// A pick that lands on no fixture still ends a shift-range step.
    /// </summary>
    event Action Picked;

    /// <summary>
    /// Picks one fixture. A plain click replaces the selection with it and makes it the anchor.
    /// A shift-click adds its strip range from the anchor (the legacy shift-range fill).
    /// A ctrl- or alt-click toggles that strip. A replace- or toggle-gesture with no target clears.
    /// </summary>
    void Click(Guid fixture, SelectGesture gesture);

    /// <summary>
    /// Picks one fixture, resolving a shift-click to a range along the current page order.
    /// </summary>
    void Click(Guid fixture, SelectGesture gesture, IReadOnlyList<Guid> pageOrder);

    /// <summary>
    /// Picks a set of fixtures on one gesture, so a stage click on an overlapping team reaches every
    /// fixture under the pick rather than the topmost one alone. A plain pick replaces the selection;
    /// a ctrl- or alt-pick toggles the whole set; a shift-pick adds it.
    /// </summary>
    void Click(IReadOnlyList<Guid> fixtures, SelectGesture gesture);

    /// <summary>Adds a box-selection hit set to the current selection.</summary>
    void BoxSelect(IReadOnlyList<Guid> fixtures);

    /// <summary>Selects every fixture in the active universe, the header all-selection checkbox.</summary>
    void SelectAll(IReadOnlyList<Guid> pageOrder);

    /// <summary>Every fixture in the active universe in patch order, for select-all and shift-range.</summary>
    IReadOnlyList<Guid> AddressOrder { get; }

    /// <summary>Ends any step set and clears the selection, the empty-space left-click.</summary>
    void ClickEmpty();

    /// <summary>
    /// The LED of whichever fixtures are picked, the populated subset of the active tuple's Led
    /// list, at its canonical tuple index and pixel colour. A column step walks this rather than the
    /// full tuple column, so a column slot with nothing patched is never targeted. Computed once per step from
    /// the pick, never mid-step.
    /// </summary>
    IReadOnlyList<Guid> StepSet { get; }

    /// <summary>
    /// Moves +1 or -1 through the LEDs of the selection's whole depth, the arrow keys. <paramref name="pieceOf"/>
    /// expands a fixture to the LEDs of its piece: for a groups selection, the whole piece's LEDs, so one
    /// step covers whole fixtures in order; for a LEDs selection, the fixture's present LEDs. The first step
    /// after a pick acts on the whole selection as its own step set and makes it current.
    /// </summary>
    void Step(int direction, Func<Guid, IReadOnlyList<Guid>> pieceOf);

    /// <summary>
    /// Reselects the remembered step set and re-makes it this picker's step set, so arrow keys step the
    /// LEDs this picker last used. A shortcut in a picker whose selection is somewhere it no longer applies
    /// (an x-or-y column) reselects the whole set through this.
    /// </summary>
    bool ReturnToStepSet();
}
