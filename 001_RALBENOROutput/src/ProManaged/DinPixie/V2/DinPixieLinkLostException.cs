namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>
/// Signals that the session has lost its link to the device (no valid M1 reply
/// received within the configured LinkLostMs window).
/// </summary>
public sealed class DinPixieLinkLostException : Exception
{
    /// <summary>
    /// The no-argument form names the LinkLostMs window in its message; use it when no reply
    /// arrived in time.
    /// </summary>
    public DinPixieLinkLostException() : base("DinPixie link lost: no valid M1 reply within the configured LinkLostMs window.") { }
    /// <summary>
    /// This form keeps the underlying failure as the inner exception.
    /// </summary>
    public DinPixieLinkLostException(Exception innerException) : base("DinPixie link lost.", innerException) { }
}
