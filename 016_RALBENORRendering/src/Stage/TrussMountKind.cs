namespace RALBENOR.Rendering.Stage;

/// <summary>
/// Mounting family for a truss-mounted fixture.
/// </summary>
public enum TrussMountKind
{
    /// <summary>
    /// Hardware used to hang a fixture on truss.
    /// </summary>
    Clamp,
    Omega,
}
