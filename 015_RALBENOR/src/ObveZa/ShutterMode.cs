namespace RALBENOR.ObveZa;

/// <summary>ObveZa Shutter (dial 7) behaviour — the client's device fact.</summary>
public enum ShutterMode
{
    /// <summary>
    /// Closed covers dial values 0 to 31 and Open covers 32 to 63, as StageShutter defines.
    /// </summary>
    Open,
    Closed,
    Strobe,
}
