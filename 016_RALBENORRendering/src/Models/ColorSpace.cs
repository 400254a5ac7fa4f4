namespace RALBENOR.Rendering.Models;

/// <summary>
/// Color space for a platform output target.
/// </summary>
public enum ColorSpace
{
    /// <summary>Standard sRGB.</summary>
    SRgb,

    /// <summary>Extended linear sRGB.</summary>
    ExtendedLinearSRgb,

    /// <summary>Extended linear Display P3.</summary>
    ExtendedLinearDisplayP3,
}
