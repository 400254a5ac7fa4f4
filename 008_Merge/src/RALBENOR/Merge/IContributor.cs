namespace RALBENOR.Merge;

/// <summary>
/// Sources implement this to push their channel data into the engine once per frame; the service
/// calls Contribute only while IsActive is true.
/// </summary>
public interface IContributor
{
    SourceType SourceType { get; }
    int SourceInstance { get; }

#pragma warning disable IDE0075
    /// <summary>
    /// State derivado de IsActive. El caller debe usar IsActive para control de flujo.
    /// </summary>
    ContributorState State => IsActive ? ContributorState.Ready : ContributorState.NotInitialized;
#pragma warning restore IDE0075

    /// <summary>
    /// Indica si el contributor esté en estado Ready para contribuir.
    /// El caller DEBE verificar esto antes de llamar Contribute().
    /// </summary>
    bool IsActive { get; }

    /// <summary>
    /// Priority this source uses unless a contribution sets its own; higher values win per channel.
    /// </summary>
    int DefaultPriority { get; }

    /// <summary>
    /// Contribute frame data to the merge engine.
    /// INVARIANTE: Caller debe verificar IsActive == true antes de llamar.
    /// </summary>
    void Contribute(IMergeEngine engine, long timestamp);

    /// <summary>
    /// Llamado cuando el contributor es registrado en el merge service.
    /// </summary>
    void OnRegistered(IMergeService service) { }

    /// <summary>
    /// Llamado cuando el sistema entra en transición (blackout).
    /// </summary>
    void OnTransitionBegin() { }

    /// <summary>
    /// Indica si el source está listo para contribuir después de transición.
    /// </summary>
    /// <returns>true si está listo, false si debe reintentar más tarde.</returns>
    bool IsReadyAfterTransition() => true;

    /// <summary>
    /// Señal de fin de transición.
    /// </summary>
    void OnTransitionEnd() { }

    /// <summary>
    /// Called after the contributor is removed from the service; the default does nothing.
    /// </summary>
    public void OnUnregistered() { }
}
