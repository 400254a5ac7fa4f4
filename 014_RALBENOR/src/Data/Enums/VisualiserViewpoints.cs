namespace RALBENOR.Data.Enums;

/// <summary>
/// Extension methods for <see cref="VisualiserViewpoint"/>.
/// </summary>
public static class VisualiserViewpoints
{
    /// <summary>
    /// Returns a value indicating whether the viewpoint still reads as a top-down view.
    /// </summary>
    /// <param name="view">The viewpoint in question.</param>
    /// <returns>
    ///   <see langword="true"/> if the viewpoint is <see cref="VisualiserViewpoint.Top"/>
    ///   or <see cref="VisualiserViewpoint.Orbit"/>; otherwise, <see langword="false"/>.
    /// </returns>
    public static bool MovesOnTheFloorsPlane(this VisualiserViewpoint view) =>
        view == VisualiserViewpoint.Top || view == VisualiserViewpoint.Orbit;
}
