namespace RALBENOR.Data.Enums;

/// <summary>
/// The working mode of the program: normal playback, editing the show, live programming, or
/// driven by incoming Art-Net.
/// </summary>
public enum RalbenorMode
{
    Normal,
    Edit,
    Live,
    Artnet,
}
