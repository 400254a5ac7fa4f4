namespace RALBENOR.Rendering.Stage.Profiles;

/// <summary>
/// Shutter mode.
/// </summary>
public enum ShutterKind
{
    /// <summary>
    /// Shutter state; Strobe flashes instead of holding open or closed.
    /// </summary>
    Open,
    Closed,
    Strobe,
    Off,
}
