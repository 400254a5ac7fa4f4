namespace RALBENOR.Mutations;

// Origin of a supervised dispatch: a direct interactive act, an engine arm whose write
// attempt is evaluated by the one-writer rule and enqueued only after acceptance, a
// generic binding converter whose collapses rate-limit, or a network wire apply that is
// forwarded only when the local editor already holds edit ownership. Hydration
// marks bootstrap and load replay; store-restore emissions carry their
// own symmetric-inverse kind marker on the mutation type rather than this enum
public enum IntentSource
{
    /// <summary>
    /// A direct act of the operator.
    /// </summary>
    User,
    /// <summary>
    /// An automatic engine action.
    /// </summary>
    Engine,
    /// <summary>
    /// A control binding such as MIDI.
    /// </summary>
    Binding,
    /// <summary>
    /// A load or bootstrap replay; the autosave gate skips these.
    /// </summary>
    Hydration,
    /// <summary>
    /// A write that came in from another editor over the network.
    /// </summary>
    Network,
    /// <summary>
    /// An automatic system action (same handling as Engine).
    /// </summary>
    System = Engine,
    /// <summary>
    /// The active fader states rebuilt after fixtures were remapped.
    /// </summary>
    Remapping,
    /// <summary>
    /// An edit that only fills defaults of an inactive slider.
    /// </summary>
    InactiveSlider,
}
