using RALBENOR.Data.Models.State;

namespace RALBENOR.Data.Services;

/// <summary>
/// Maintains the single source of truth for the active show definition.
/// </summary>
public interface IShowDefinition
{
    /// <summary>
    /// Latest published show definition.
    /// </summary>
    ShowDefinitionState Current { get; }

    /// <summary>
    /// Publishes when the structure of the show has changed (before any cascaded flush).
    /// Designed for DirtyTrackingService, UI refresh and scene reconciliation.
    /// </summary>
    System.IObservable<ShowDefinitionState> StructureChanged { get; }

    /// <summary>
    /// Replaces the whole state; StructureChanged publishes before cascaded flushes.
    /// </summary>
    void SetState(ShowDefinitionState newState);

    /// <summary>
    /// The updater receives Current and returns the replacement state.
    /// </summary>
    void Update(Func<ShowDefinitionState, ShowDefinitionState> updater);

    void Reset();
}
