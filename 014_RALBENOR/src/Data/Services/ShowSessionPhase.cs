namespace RALBENOR.Data.Services;

// Composition order of a show session, low to high. Not timing - the stream the
// participants drive is the timing. Phases reflect dependencies between the
// participants' own logic, not subsystem categories. Every participant registered
// with ShowSessionHost is wired inside its phase before the session closes.
public enum ShowSessionPhase
{
    // Participants that only take the session's show and need no projection.
    Early,

    // State-only projections with no behavior. Stores write these state slices to
    // disk; data-holding viewmodels subscribe to them. Order modelled after the
    // dependency DAGs in ProjectTree.cs and Mutations.Builtin.cs.
    DataProjections,

    // DMX-path viewmodels. MessageConverter / MergerAndSender / CalculationManager
    // READ the projections from phase 0 but their logic is independent of which
    // programs exist; what's important is the rendered DMX will match the
    // program bank. Stays separated from BanksAndPrograms.
    Presenters,

    // BankCollectionViewModel + ProgrammerViewModel. Programmer's 4 rendering
    // pipelines subscribe to UiDmxInputKnobRoutesViewModel from phase 0.
    BanksAndPrograms,

    // Every navigable ViewPageViewModel - rendering pipelines subscribe to every
    // session-scoped data projection, so they
    // must activate after those projections are live (phase 0 + 1).
    Pages,

    // Panels that are views rather than navigable pages (the visualiser); they read
    // the pages' state, so they come after Pages.
    Views,

    // UI selection-conduit pairs. Ctx.Selected is snapshot-bound in each FaderVM's
    // own ctor, so these can subscribe later without missing the initial fire;
    // ordering puts the wider Bank/Program/Page handlers before the per-fader ones.
    UiSelection,

    // The main window activates the loaded show once everything it drives is wired.
    Activate,

    // Transient overlays (popups) that only reset themselves on a new session.
    Background,
}
