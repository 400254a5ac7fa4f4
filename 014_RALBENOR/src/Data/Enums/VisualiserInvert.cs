namespace RALBENOR.Data.Enums;

/// <summary>
/// How a fixture model is mirrored in the visualiser (hung upside down, pan or tilt reversed).
/// </summary>
public enum VisualiserInvert
{
    None,
    Pan,
    Tilt,
    CeilingStumpMirrored,
    Normal = None,
}
