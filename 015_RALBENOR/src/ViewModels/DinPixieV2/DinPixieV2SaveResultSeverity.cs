namespace RALBENOR.ViewModels.DinPixieV2;

/// <summary>
/// How a save attempt concluded, which decides the size, colour and actions of the overlay
/// that reports it.
/// </summary>
public enum DinPixieV2SaveResultSeverity
{
    /// <summary>Saved, reloaded and confirmed.</summary>
    Success,
    /// <summary>
    /// The save was not applied, or its confirmation did not arrive in time. The configuration
    /// may be unchanged, so the window is left in place to retry.
    /// </summary>
    Error,
    /// <summary>Saved, but the card's on-device layout could not be regenerated.</summary>
    Warning,
}
