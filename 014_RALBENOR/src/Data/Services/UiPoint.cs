namespace RALBENOR.Data.Services;

/// <summary>A position in a view's own coordinates.</summary>
/// <param name="X">Horizontal, in pixels.</param>
/// <param name="Y">Vertical, in pixels.</param>
public readonly record struct UiPoint(double X, double Y);
