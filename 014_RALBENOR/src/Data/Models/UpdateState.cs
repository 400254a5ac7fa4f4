namespace RALBENOR.Data.Models;

/// <summary>
/// Represents the current state of the update process.
/// </summary>
public abstract record UpdateState;

/// <summary>
/// Idle state - not currently checking for or downloading updates.
/// </summary>
public sealed record IdleState : UpdateState;

/// <summary>
/// Checking for updates state.
/// </summary>
public sealed record CheckingState : UpdateState;
