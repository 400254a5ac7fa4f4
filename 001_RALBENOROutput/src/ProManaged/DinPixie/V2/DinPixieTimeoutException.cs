namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>
/// Signals that a timed request on the DinPixie session did not complete within
/// the configured window.
/// </summary>
public sealed class DinPixieTimeoutException : TimeoutException
{
    /// <summary>
    /// The message is passed through unchanged, so callers should name the request and window in
    /// it.
    /// </summary>
    public DinPixieTimeoutException(string message) : base(message) { }
}
