namespace RALBENOR.Rendering.Stage.Visualiser;

// The width a fixture reserves across the table: the wider of its yoke's and its head's extent across X, optionally measured with the model stretched to a given length.
public readonly record struct FixtureFootprint(float Width)
{
    /// <summary>
    /// Only the X extents count, so the width is the larger of the yoke's and the head's spans,
    /// whichever is wider.
    /// </summary>
    public static FixtureFootprint Of(FixtureModel model) => new(MathF.Max(model.YokeBounds.Max.X - model.YokeBounds.Min.X, model.HeadBounds.Max.X - model.HeadBounds.Min.X));

    /// <summary>
    /// With a length given, the model is first stretched to it, so a strip's footprint follows its
    /// real length.
    /// </summary>
    public static FixtureFootprint Of(FixtureModel model, float? lengthMetres) => Of(lengthMetres is float length ? model.AtLength(length) : model);
}
